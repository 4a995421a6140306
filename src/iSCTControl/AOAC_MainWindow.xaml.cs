/*
 * Window1 shows the agent's ISCT settings and sends user changes back through AgentConnect. The
 * constructor connects, reads the enable state, daytime sleep duration and dawn and dusk minutes
 * into fields, picks a localized folder, and fills two hourly combo boxes, a slider and the toggle
 * button from those fields. Event handlers then write each change to the agent and read values
 * back. Three flags keep the values the constructor loads from being sent straight back:
 * pastInitialization for the slider, and duskInitialized and dawnInitialized for the combo boxes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Globalization;
using System.Diagnostics;
using System.Runtime.InteropServices;
using iSCT;
using Microsoft.Win32;
using System.IO;

namespace ISCTControl {
	/// <summary>
	/// Interaction logic for AOAC_MainWindow.xaml
	/// </summary>
	public partial class Window1 : System.Windows.Window {
		/// <summary>
		/// Folder name under the startup path that holds localized content. It is chosen in the
		/// constructor, and Help_Click looks for iSCTHelp.chm in it.
		/// </summary>
		string cultureFolder;

		// All ISCT States
		uint nISCTState = 0;
		/// <summary>
		/// Dawn and dusk are in minutes. The combo boxes show whole hours, so 90 minutes shows as
		/// index 1 and is saved back as 60.
		/// </summary>
		uint nSleepDuration = 0;
		uint nDawn = 0;
		uint nDusk = 0;

		/// <summary>
		/// Stays false until the constructor finishes, so setting slider1.Value there raises
		/// ValueChanged but slider1_worker writes nothing.
		/// </summary>
		bool pastInitialization = false;
		/// <summary>
		/// True while the thumb is dragged. Writes during the drag are suppressed, and
		/// DragCompleted sends one final value.
		/// </summary>
		bool dragStarted = false;
		/// <summary>
		/// The first SelectionChanged of each box comes from the constructor setting SelectedIndex.
		/// It only sets the flag, so the loaded value is not written back.
		/// </summary>
		bool duskInitialized = false;
		bool dawnInitialized = false;

		// Get Current ISCT Settings
		// #########################
		bool GetCurrentISCTSettings()
		{
			nISCTState = AgentConnect.isctGetEnableState();
			nSleepDuration = AgentConnect.isctGetDaytimeSleepDuration();
			nDawn = AgentConnect.isctGetDawnMinutes();
			nDusk = AgentConnect.isctGetDuskMinutes();

			// uint.MaxValue from any getter means the call failed. The fields are set before these
			// checks, so they may hold that value even when this returns false.
			if(uint.MaxValue == nISCTState)
				return false;
			if(uint.MaxValue == nSleepDuration)
				return false;
			if(uint.MaxValue == nDawn)
				return false;
			if(uint.MaxValue == nDusk)
				return false;

			return true;
		}
		/// <summary>
		/// Text placed between the minute value and the unit in label8. It is emptied for Korean.
		/// </summary>
		string localeSpace = " ";
		/// <summary>
		/// Placeholders until the constructor loads the resources. button4_Click compares button4's
		/// text with EnableButtonTop to choose between enabling and disabling.
		/// </summary>
		String EnableButtonTop = "unInitEnable";
		String DisableButtonTop = "unInitDisable";

	    public	Window1() {
		this.Language = System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentUICulture.IetfLanguageTag);
		cultureFolder = Language.ToString();
			try {
				// Check to see if we can connect with the Agent
				AgentConnect.isctConnect();
				// The result is ignored. If a read failed, nISCTState may hold uint.MaxValue,
				// which reaches the final else below and shows the unreachable message.
				GetCurrentISCTSettings();

				// Check to see if that language can be found.
				// The first part is the language alone, so "fr-CA" gives "fr". It is used when no
				// folder exists for the full tag, and "en" is the last fallback.
				String[] substrings = cultureFolder.Split('-');

				// Korean uses the language-only folder and no space. zh-CN and zh-TW always keep
				// the full tag. Other cultures fall back to the language alone when no folder
				// exists for the full tag.
				if(String.Compare(cultureFolder, "ko-KR", StringComparison.OrdinalIgnoreCase) == 0) {
				    localeSpace = "";
				    cultureFolder = substrings[0];
				}
				else if(String.Compare(cultureFolder, "zh-CN", StringComparison.OrdinalIgnoreCase) == 0) {
				    cultureFolder = "zh-CN";
				}
				else if(String.Compare(cultureFolder, "zh-TW", StringComparison.OrdinalIgnoreCase) == 0) {
				    cultureFolder = "zh-TW";
				}
				else if(Directory.Exists(System.Windows.Forms.Application.StartupPath + @"\" + cultureFolder) == false) {
				    cultureFolder = substrings[0];
				}
				// Last fallback, traced: "fr-CA" has no folder, becomes "fr"; "fr" has no folder
				// either, so "en" is used.
				if(Directory.Exists(System.Windows.Forms.Application.StartupPath + @"\" + cultureFolder) == false) {
				    cultureFolder = "en";
				    }

					this.InitializeComponent();

					EnableButtonTop = this.FindResource("EnableButtonTop") as string;
					DisableButtonTop = this.FindResource("DisableButtonTop") as string;

					this.duskInitialized = false;
					this.dawnInitialized = false;

					comboBox1.Items.Clear();
					comboBox2.Items.Clear();
					// Index i holds hour i, shown in the culture's short-time pattern. The fixed
					// date only supplies the hour.
					for(int i = 0; i < 24; i++) {
						ComboBoxItem item = new ComboBoxItem();
						DateTime time = new DateTime(2008, 3, 9, i, 0, 0, 0);
						item.Content = String.Format("{0:t}", time);

						comboBox1.Items.Add(item);

						item = new ComboBoxItem();
						item.Content = String.Format("{0:t}", time);
						comboBox2.Items.Add(item);
						duskInitialized = false;
						dawnInitialized = false;
					}
		
					// Integer division truncates to the hour: 390 minutes gives index 6.
					comboBox2.SelectedIndex = (int)(nDawn / 60);
					comboBox1.SelectedIndex = (int)(nDusk / 60);
					// On success change the text on button
					button4.Content = (nISCTState == 0) ? EnableButtonTop : DisableButtonTop;
					// The agent's seconds are shown as minutes, so 150 becomes 2.5.
					slider1.Value = nSleepDuration/60.0;
		
					// State 0 is disabled and 1 is enabled. Any other value, including the
					// uint.MaxValue failure value, disables the controls and reports the agent as
					// unreachable.
					if(0 == nISCTState) {
						// Report to the GUI that ISCT is disabled.
						ShowEnDisabled(false);
					} else if(1 == nISCTState) {
						// Report to the GUI that ISCT is enabled.
						ShowEnDisabled(true);
					} else {
						ShowEnDisabled(false);
						button4.Content = this.FindResource("ServerUnreachableMessage") as string;
					}  

					this.InvalidateVisual();

					// That is the end of the initialization.
					pastInitialization = true;
			} catch(Exception ex) {
				MessageBox.Show("Error in Init " + ex.Message);
				Console.WriteLine("Init Window_1: " + ex.Message);
			}
		}

		/// <summary>
		/// When enabled, label8 shows the slider's minutes between two resource strings. The same
		/// controls are switched on or off together.
		/// </summary>
		private void ShowEnDisabled(bool isItEnabled) {
			if(isItEnabled) {
				slider1.IsEnabled = true;
				label8.Text = this.FindResource("WillUpdateMessagePart1").ToString() + ' ' + slider1.Value.ToString() + localeSpace + this.FindResource("WillUpdateMessagePart2").ToString();
			} else {
				slider1.IsEnabled = false;
				label8.Text = this.FindResource("NotUpdatingMessage") as string;
			}
			textBox1.IsEnabled = isItEnabled;
			textBox2.IsEnabled = isItEnabled;
			textBox5.IsEnabled = isItEnabled;
			tabItem2.IsEnabled = isItEnabled;
			button2.IsEnabled = isItEnabled;
		}

		/// <summary>
		/// The action follows button4's text, not nISCTState. The controls are switched before the
		/// agent's result is known.
		/// </summary>
		private void button4_Click(object sender, RoutedEventArgs e) {
			try {
				nISCTState = AgentConnect.isctGetEnableState();
				uint nReturn = 0;

				if(uint.MaxValue != nISCTState) {
					String buttonText = button4.Content.ToString();
					if(buttonText.Equals(EnableButtonTop)) {
						nReturn = AgentConnect.isctEnable();
						ShowEnDisabled(true);
					} else {
						nReturn = AgentConnect.isctDisable();
						ShowEnDisabled(false);
					}
				} else {
					// nReturn is still 0 here, so the block below reads the state again and may
					// replace this text.
					button4.Content = this.FindResource("ServerUnreachableMessage") as string;
				}

				// A nonzero result from isctEnable or isctDisable leaves the button text as it
				// was.
				if(0 == nReturn) {
					nISCTState = AgentConnect.isctGetEnableState();

					if(0 == nISCTState) {
						// Report to the GUI that ISCT is disabled.
						button4.Content = EnableButtonTop;
					} else if(1 == nISCTState) {
						// Report to the GUI that ISCT is enabled.
						button4.Content = DisableButtonTop;
					} else {
						button4.Content = this.FindResource("ServerUnreachableMessage") as string;
					}
				}
			} catch(Exception ex) {
				Console.WriteLine(ex.Message);
			}
		}

		private void slider1_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e) {
			slider1_worker(((Slider)sender).Value);
			dragStarted = false;
		}

		private void slider1_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e) {
			dragStarted = true;
		}

		/// <summary>
		/// Clicks and keyboard changes arrive here with no drag, so they are written at once.
		/// </summary>
		private void slider1_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
			if (!dragStarted) 
				slider1_worker(e.NewValue);
		}

		/// <summary>
		/// During DragCompleted, dragStarted is still true, so the assignment to slider1.Value
		/// below does not re-enter through ValueChanged. On other paths, it re-enters only when the
		/// agent's value differs from the slider.
		/// </summary>
		private void slider1_worker(double thumbValue) {
			if(this.pastInitialization) {
				try {
					// The slider value is scaled by 60 and rounded, so 2.5 gives 150. Reading
					// the value back makes the slider show what the agent kept.
					nSleepDuration = (uint)Math.Round(60 * thumbValue);
					//In case we get a valid answer from the server let's have it reset our current slider values 
					AgentConnect.isctSetDaytimeSleepDuration(nSleepDuration);

					nSleepDuration = AgentConnect.isctGetDaytimeSleepDuration();

					slider1.Value = nSleepDuration/60.0;

					if(this.label8 != null)
						label8.Text = this.FindResource("WillUpdateMessagePart1").ToString() + ' ' + slider1.Value.ToString() + localeSpace + this.FindResource("WillUpdateMessagePart2").ToString();
				} catch(Exception ex) {
					Console.WriteLine(ex.Message);
				}
			}
		}

		/// <summary>
		/// After a successful restore, the reloaded duration is written back through
		/// slider1_worker. Setting SelectedIndex raises SelectionChanged, which writes the hours
		/// again: 1330 minutes gives index 22 and sends 1320.
		/// </summary>
		private void button2_Click(object sender, RoutedEventArgs e) {
			bool bState = false;

			// Restore the default settings
			uint nReturn = 0;

			nReturn = AgentConnect.isctRestoreDefaults();

			if(0 == nReturn) {
				if(GetCurrentISCTSettings()) {
					button4.Content = (nISCTState == 0) ? EnableButtonTop : DisableButtonTop;
					this.slider1_worker(nSleepDuration/60.0);
					comboBox1.SelectedIndex = (int)(nDusk / 60);
					comboBox2.SelectedIndex = (int)(nDawn / 60);
				} else {
					button4.Content = this.FindResource("ServerUnreachableMessage") as string;
				}
			
				bState = (nISCTState == 1);
			}
			// If the restore fails, bState stays false, so the controls are disabled and no
			// message is shown.
			ShowEnDisabled(bState);
			if(0 != nReturn)
				return;
			
			// Right-to-left windows get a right-aligned, RTL-reading message box.
			if(this.FlowDirection == FlowDirection.LeftToRight)
				MessageBox.Show(this.FindResource("ResetToDefaultMessage") as string, "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk, System.Windows.MessageBoxResult.None, System.Windows.MessageBoxOptions.None);
			else
				MessageBox.Show(this.FindResource("ResetToDefaultMessage") as string, "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk, System.Windows.MessageBoxResult.None, System.Windows.MessageBoxOptions.RightAlign | System.Windows.MessageBoxOptions.RtlReading);
		}
		
		private void About_Click(object sender, RoutedEventArgs e) {
			AboutBox1 aboutbox = new AboutBox1();
			aboutbox.ShowDialog();
		}


		private void Help_Click(object sender, RoutedEventArgs e) {
			// If the culture folder is missing, the English help file is opened after the message.
			if(Directory.Exists(System.Windows.Forms.Application.StartupPath + @"\" + cultureFolder)) {
				System.Windows.Forms.Help.ShowHelp(null, System.Windows.Forms.Application.StartupPath + @"\" + cultureFolder + @"\iSCTHelp.chm");
			}
			else {
					MessageBox.Show("Error Help Topics cannot be located at " + System.Windows.Forms.Application.StartupPath + @"\" + cultureFolder, "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk, System.Windows.MessageBoxResult.None, System.Windows.MessageBoxOptions.RightAlign | System.Windows.MessageBoxOptions.RtlReading);
					System.Windows.Forms.Help.ShowHelp(null, System.Windows.Forms.Application.StartupPath + @"\en\iSCTHelp.chm");
			}
		}

		/// <summary>
		/// Sends the selected hour as minutes: index 7 sends 420.
		/// </summary>
		private void comboBox1_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) 
		{
			if(this.duskInitialized)
				AgentConnect.isctSetDuskMinutes((uint)(60 * comboBox1.SelectedIndex));
			else this.duskInitialized = true;
		}

		private void comboBox2_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) 
		{
			if(this.dawnInitialized)
				AgentConnect.isctSetDawnMinutes((uint)(60 * comboBox2.SelectedIndex));
			else this.dawnInitialized = true;
		}

		/// <summary>
		/// Opens the link's NavigateUri through the shell. Any failure is swallowed.
		/// </summary>
		private void Hyperlink_Click(object sender, RoutedEventArgs e) {
            Hyperlink hyperlink = (Hyperlink)sender;
            String uri = hyperlink.NavigateUri.ToString();

            try {
                Process.Start(uri);
            } catch { }
        }

		private void Wizard_Click(object sender, RoutedEventArgs e) {
		}
	}              
}
