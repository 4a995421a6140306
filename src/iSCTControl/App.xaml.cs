using System;
using System.Windows;
using System.Threading;
using System.Globalization;
using System.Diagnostics;
using System.Resources;
using Microsoft.Win32;
using iSCT;

namespace ISCTControl
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : System.Windows.Application
	{
		Mutex _instanceMutex = null;

		// Read by Window1: the command line, the agent connection, DZ mode and the error notifier.
		public static string[] _Args;
		public static bool _agentConnected;
		public static bool IsDZMode;
		public static string DZReturnURI;
		public static bool _flasherState;
		public static bool _errorNotifying;
		public static EventWaitHandle waitHandle;

		/// <summary>
		/// The text for an agent wake reason; a value the agent does not name gets the unknown text.
		/// </summary>
		public static string isctGetNameStringOfWakeReason(uint wakeReason)
		{
			switch((E_ISCT_WAKE_REASON)wakeReason) {
				case E_ISCT_WAKE_REASON.E_ISCT_WAKE_USER:
					return Current.FindResource("WakeReasonUser") as string;
				case E_ISCT_WAKE_REASON.E_ISCT_WAKE_TIMER:
					return Current.FindResource("WakeReasonTimer") as string;
				case E_ISCT_WAKE_REASON.E_ISCT_WAKE_NETWORK:
					return Current.FindResource("WakeReasonNetwork") as string;
				default:
					return Current.FindResource("WakeReasonUnknown") as string;
			}
		}

		/// <summary>
		/// The text for an agent error code: 1017 is a mail update that failed because the mail
		/// client was not running; any other code is named by its number.
		/// </summary>
		public static string isctGetErrorStringByCode(uint errorCode)
		{
			if( 1017 == errorCode )
				return Current.FindResource("MailClientNotRunningError") as string;
			return String.Format(Current.FindResource("ErrorCodeFormat") as string, errorCode);
		}

		public static void SpoofLocale() {
			using (RegistryKey rSubKey = Registry.CurrentUser.OpenSubKey(@"Software\Intel\Intel Smart Connect Technology\Always Updated")) {
				if (rSubKey != null) {
					//SPECIFY LOCALE
					String locale_name = null;
					try {
					    // A missing value makes GetValue return null and ToString throw, which is
					    // treated as no locale.
					    locale_name = rSubKey.GetValue("Locale").ToString();
					} catch {
					    locale_name = null;
					}
					if (locale_name != null) {
					    CultureInfo customCulture = null;
					    try {
						customCulture = new CultureInfo(locale_name);
						System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;
						System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
					    } catch (Exception ex) {
						System.Windows.MessageBox.Show(ex.Message, "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk, System.Windows.MessageBoxResult.None, System.Windows.MessageBoxOptions.None);
						Application.Current.Shutdown();
					    }

					}
					rSubKey.Close();
				}
			}
		}

		public App()
		{
			// Runs before OnStartup and before the StartupUri window is built, so Window1 picks up
			// the chosen cultures.
			SpoofLocale();

			if( 3084 == Thread.CurrentThread.CurrentCulture.LCID ) {
				Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-CA");
			}
		}

		protected override void OnStartup(StartupEventArgs e) { 
			_Args = e.Args;
			using (RegistryKey rSubKey = Registry.CurrentUser.OpenSubKey(@"Software\Intel\Intel Smart Connect Technology\Always Updated")) {
				// Without the key, the wizard check is skipped entirely.
				if (rSubKey != null) {
					//Perform Wizard Check
					//Wizard Must be complete to run AOAC

					String wizard_complete = null;

					// The value of WIZARD defines the completeness of iSCT initial settings. 1-complete, 0-incomplete
					try {
					    wizard_complete = rSubKey.GetValue("Wizard").ToString();
					} catch {
					    wizard_complete = null;
					}
					if (wizard_complete != null) {
					    // Any value other than "0" counts as complete. A missing or unreadable
					    // value starts the wizard without a message.
					    if(wizard_complete.Equals("0")) {
						if( (Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.Equals("ar", StringComparison.OrdinalIgnoreCase)) ||
						    (Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.Equals("he", StringComparison.OrdinalIgnoreCase)) ) {
							System.Windows.MessageBox.Show(this.FindResource("IncompleteWizardMessage") as string, "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk, System.Windows.MessageBoxResult.None, System.Windows.MessageBoxOptions.RightAlign | System.Windows.MessageBoxOptions.RtlReading);
							} else {
						    System.Windows.MessageBox.Show(this.FindResource("IncompleteWizardMessage") as string, "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk, System.Windows.MessageBoxResult.None, System.Windows.MessageBoxOptions.None);
						}

						rSubKey.Close();
						Application.Current.Shutdown();
						// Shutdown returns to the caller, so the wizard is still started. The
						// return keeps this instance from creating the single-instance mutex.
						System.Diagnostics.Process.Start(System.Windows.Forms.Application.StartupPath + @"\iSCTWizard.exe");
						return;
					    }
					} else {
					    rSubKey.Close();
					    Application.Current.Shutdown();
					    System.Diagnostics.Process.Start(System.Windows.Forms.Application.StartupPath + @"\iSCTWizard.exe");
					    return;
					}
				}
			}

			// create a single instance app; the mutex name must be as unique as possible so that
			// a duplicate mutex is not created by accident.
			bool createdNew;
			// The Global\ prefix makes the name machine-wide, so a copy in any session is refused.
			_instanceMutex = new Mutex(true, @"Global\iSCTsingleInstanceGUI", out createdNew);
			if( createdNew != true ) {
				// Set to null so OnExit does not release a mutex this process does not own, which
				// would throw.
				_instanceMutex = null;
				if( (Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.Equals("ar", StringComparison.OrdinalIgnoreCase)) ||
				(Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.Equals("he", StringComparison.OrdinalIgnoreCase)) ) {
					System.Windows.MessageBox.Show(this.FindResource("AnotherInstanceMessage") as string, "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk, System.Windows.MessageBoxResult.None, System.Windows.MessageBoxOptions.RightAlign | System.Windows.MessageBoxOptions.RtlReading);
				} else {
				    System.Windows.MessageBox.Show(this.FindResource ("AnotherInstanceMessage") as string, "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk, System.Windows.MessageBoxResult.None, System.Windows.MessageBoxOptions.None);
				}
				Application.Current.Shutdown();
			} else {
				 base.OnStartup(e);
			}
		}

		protected override void OnExit(System.Windows.ExitEventArgs e) {
			// ReleaseMutex must run on the owning thread, and OnExit runs on the same UI thread
			// that created the mutex in OnStartup.
			if( _instanceMutex != null )
				_instanceMutex.ReleaseMutex();

			base.OnExit(e);
		}
	}
}
