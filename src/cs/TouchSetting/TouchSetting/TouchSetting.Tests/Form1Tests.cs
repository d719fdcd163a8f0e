/*
 * Drives the touch settings window through its controls and checks what it reads from and writes
 * to the registry. The constructor gives each test a fresh state: it deletes the touch keys,
 * clears GALVEFEN_IMAGE_VERSION and switches to a new temp directory, which Dispose removes. Tests
 * seed registry values, open the form with showForm, change controls by name, press buttons
 * through click, then assert on controls or registry values. Registry, environment and current
 * directory are process-wide, so the assembly turns off parallel test runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TouchSetting.Tests {
    public class Form1Tests : IDisposable {
        /// <summary>
        /// These are full paths for Registry.GetValue and SetValue, which take the hive name as the
        /// first part; the constructor deletes the same keys by their relative paths.
        /// </summary>
        const string Touch = "HKEY_LOCAL_MACHINE\\HARDWARE\\DEVICEMAP\\TOUCH";
        const string TouchKit1 = "HKEY_LOCAL_MACHINE\\DRIVERS\\BuiltIn\\TouchKit1";
        const string GalvefenTouch = "HKEY_CURRENT_USER\\GALVEFEN\\TOUCH";
        /// <summary>
        /// The two strings differ, so after a save that exchanges CalibrationData and OldCalData
        /// the assertions show which value ended up where.
        /// </summary>
        const string ChipCalData = "2052,2019 867,3189 868,854 3223,840 3233,3184";
        const string FourPairCalData = "100,100 900,100 900,900 100,900";

        private readonly string oldDirectory = Environment.CurrentDirectory;
        private readonly string workDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public Form1Tests() {
            // The false argument makes a missing key no error, so a clean machine starts the same
            // way as a used one.
            Registry.LocalMachine.DeleteSubKeyTree("HARDWARE\\DEVICEMAP\\TOUCH", false);
            Registry.LocalMachine.DeleteSubKeyTree("DRIVERS\\BuiltIn\\TouchKit1", false);
            Registry.CurrentUser.DeleteSubKeyTree("GALVEFEN\\TOUCH", false);
            // With the variable unset, the MainBoard stub returns today's date, so the form sees a
            // current image unless a test sets a date.
            Environment.SetEnvironmentVariable("GALVEFEN_IMAGE_VERSION", null);
            Directory.CreateDirectory(workDirectory);
            Environment.CurrentDirectory = workDirectory;
        }

        public void Dispose() {
            Environment.CurrentDirectory = oldDirectory;
            Directory.Delete(workDirectory, true);
        }

        /// <summary>
        /// Show returns at once, unlike ShowDialog, so the test keeps control. A non-modal form is
        /// disposed when it closes, which the save and close tests rely on.
        /// </summary>
        private static Form1 showForm() {
            Form1 form = new Form1();
            form.Show();
            return form;
        }

        /// <summary>
        /// The true argument also searches nested containers. A missing name throws on [0] and a
        /// wrong type throws on the cast, so a renamed control fails the test.
        /// </summary>
        private static T find<T>(Form form, string name) where T : Control {
            return (T)form.Controls.Find(name, true)[0];
        }

        private static bool enabled(Form form, string name) {
            return find<Control>(form, name).Enabled;
        }

        /// <summary>
        /// PerformClick raises Click only when the button can be selected, so a disabled button
        /// ignores it; tests enable the button through other controls first.
        /// </summary>
        private static void click(Form form, string name) {
            find<Button>(form, name).PerformClick();
        }

        [Fact]
        public void StartShowsTheStoredRs232cTouch() {
            Registry.SetValue(Touch, "DriverName", "Touchs.dll");
            Registry.SetValue(TouchKit1, "Context", 3);
            using (Form1 form = showForm()) {
                Assert.True(find<CheckBox>(form, "checkBox_UseUSB_Touch").Checked);
                Assert.True(find<RadioButton>(form, "radioButton_RS232C_Touch").Checked);
                Assert.Equal(3, find<NumericUpDown>(form, "numericUpDown_ComPort").Value);
                Assert.False(enabled(form, "button_TouchSetAndReset"));
            }
        }

        [Fact]
        public void EditingEnablesOnlyTheChoicesThatApply() {
            string[] external = { "radioButton_USB_Touch", "radioButton_RS232C_Touch", "radioButton_RS232C_LOCAL",
                "numericUpDown_ComPort", "numericUpDown_Sensitivity" };
            using (Form1 form = showForm()) {
                Assert.True(enabled(form, "radioButton_AutoSelection") && enabled(form, "radioButton_ManualSelection"));
                Assert.All(external, name => Assert.False(enabled(form, name)));
                Assert.False(enabled(form, "radioButton_AK4183") || enabled(form, "radioButton_TI2007"));
                Assert.False(enabled(form, "button_TouchSetAndReset"));

                // Manual selection turns on both chip choices and the set button. Switching back
                // to auto turns all three off again.
                find<RadioButton>(form, "radioButton_ManualSelection").Checked = true;
                Assert.True(enabled(form, "radioButton_AK4183") && enabled(form, "radioButton_TI2007"));
                Assert.True(enabled(form, "button_TouchSetAndReset"));

                find<RadioButton>(form, "radioButton_AutoSelection").Checked = true;
                Assert.False(enabled(form, "radioButton_AK4183") || enabled(form, "radioButton_TI2007"));
                Assert.False(enabled(form, "button_TouchSetAndReset"));

                // Checking the USB-touch box with RS232C touch turns on the COM port and turns off
                // the auto and chip choices.
                find<CheckBox>(form, "checkBox_UseUSB_Touch").CheckState = CheckState.Checked;
                find<RadioButton>(form, "radioButton_RS232C_Touch").Checked = true;
                Assert.True(enabled(form, "numericUpDown_ComPort"));
                Assert.False(enabled(form, "radioButton_AutoSelection") || enabled(form, "radioButton_AK4183"));
                Assert.True(enabled(form, "button_TouchSetAndReset"));
            }
        }

        [Fact]
        public void SavingUsbTouchWritesItsDriverAndCalibrationAndCloses() {
            // Empty files make the driver DLLs exist. The last test covers a click when they
            // don't.
            File.WriteAllText("\\Windows\\UsbTouch.dll", "");
            File.WriteAllText("\\Windows\\Touchp.dll", "");
            // After the save the two values are exchanged (CalibrationData becomes
            // FourPairCalData, OldCalData becomes ChipCalData), and TouchKit1's Dll value is
            // removed.
            Registry.SetValue(Touch, "CalibrationData", ChipCalData);
            Registry.SetValue(Touch, "OldCalData", FourPairCalData);
            Registry.SetValue(TouchKit1, "Dll", "TouchKit.dll");
            // There is no using block here because the set button closes and disposes the form, as
            // the first assertion checks.
            Form1 form = showForm();
            find<CheckBox>(form, "checkBox_UseUSB_Touch").CheckState = CheckState.Checked;
            find<RadioButton>(form, "radioButton_USB_Touch").Checked = true;
            click(form, "button_TouchSetAndReset");

            Assert.True(form.IsDisposed);
            Assert.Equal("Touchp.dll", Registry.GetValue(Touch, "DriverName", null));
            Assert.Equal(FourPairCalData, Registry.GetValue(Touch, "CalibrationData", null));
            Assert.Equal(ChipCalData, Registry.GetValue(Touch, "OldCalData", null));
            Assert.Null(Registry.GetValue(TouchKit1, "Dll", null));
        }

        [Fact]
        public void SavingManualTi2007WritesTheChipChoice() {
            Form1 form = showForm();
            find<RadioButton>(form, "radioButton_ManualSelection").Checked = true;
            find<RadioButton>(form, "radioButton_TI2007").Checked = true;
            click(form, "button_TouchSetAndReset");

            Assert.Equal(1, Registry.GetValue(GalvefenTouch, "ManualDetect", null));
            Assert.Equal(1, Registry.GetValue(GalvefenTouch, "chipType", null));
        }

        [Fact]
        public void CloseWritesNothing() {
            Form1 form = showForm();
            find<RadioButton>(form, "radioButton_ManualSelection").Checked = true;
            // The constructor deleted both keys, so OpenSubKey returning null shows that closing
            // created neither key.
            click(form, "button_Close");

            Assert.True(form.IsDisposed);
            Assert.Null(Registry.CurrentUser.OpenSubKey("GALVEFEN\\TOUCH"));
            Assert.Null(Registry.LocalMachine.OpenSubKey("HARDWARE\\DEVICEMAP\\TOUCH"));
        }

        [Fact]
        public void ImageDateDecidesTheInternalRs232c() {
            // The same stored chipType 2 reads differently by image date. Under the earlier date
            // the internal RS232C choice is disabled and AK4183 is checked. Under the later date
            // the internal RS232C is checked, with COM 4 and sensitivity 20 taken from ComPortNo
            // and MaxReadCount.
            Registry.SetValue(Touch, "DriverName", "tchproxy.dll");
            Registry.SetValue(GalvefenTouch, "chipType", 2);
            Registry.SetValue(GalvefenTouch, "ComPortNo", 4);
            Registry.SetValue(GalvefenTouch, "MaxReadCount", 20);

            Environment.SetEnvironmentVariable("GALVEFEN_IMAGE_VERSION", "2016-07-01");
            using (Form1 form = showForm()) {
                Assert.False(enabled(form, "radioButton_RS232C_LOCAL"));
                Assert.True(find<RadioButton>(form, "radioButton_AK4183").Checked);
            }

            Environment.SetEnvironmentVariable("GALVEFEN_IMAGE_VERSION", "2016-08-01");
            using (Form1 form = showForm()) {
                Assert.True(find<CheckBox>(form, "checkBox_UseUSB_Touch").Checked);
                Assert.True(find<RadioButton>(form, "radioButton_RS232C_LOCAL").Checked);
                Assert.Equal(4, find<NumericUpDown>(form, "numericUpDown_ComPort").Value);
                Assert.Equal(20, find<NumericUpDown>(form, "numericUpDown_Sensitivity").Value);
            }
        }

        [Fact]
        public void SavingInternalRs232cWritesItsPortAndDefaultCalibration() {
            // The image variable is unset, so the stub reports today's date and the internal
            // RS232C choice is available. The seeded OldCalData is not what gets written as
            // CalibrationData.
            Registry.SetValue(Touch, "OldCalData", FourPairCalData);
            Form1 form = showForm();
            find<CheckBox>(form, "checkBox_UseUSB_Touch").CheckState = CheckState.Checked;
            find<RadioButton>(form, "radioButton_RS232C_LOCAL").Checked = true;
            find<NumericUpDown>(form, "numericUpDown_ComPort").Value = 2;
            find<NumericUpDown>(form, "numericUpDown_Sensitivity").Value = 10;
            click(form, "button_TouchSetAndReset");

            // The expected chipType 2 marks the internal RS232C choice and is separate from the
            // port, which is also 2 here.
            Assert.Equal("tchproxy.dll", Registry.GetValue(Touch, "DriverName", null));
            Assert.Equal("1035,1061 475,473 1609,477 1603,1637 469,1642", Registry.GetValue(Touch, "CalibrationData", null));
            Assert.Equal(2, Registry.GetValue(GalvefenTouch, "chipType", null));
            Assert.Equal(2, Registry.GetValue(GalvefenTouch, "ComPortNo", null));
            Assert.Equal(10, Registry.GetValue(GalvefenTouch, "MaxReadCount", null));
        }

        [Fact]
        public void ChangingOnlyTheComPortWritesTouchKit1() {
            Registry.SetValue(Touch, "DriverName", "Touchs.dll");
            Registry.SetValue(TouchKit1, "Context", 3);
            Form1 form = showForm();
            // Changing only the port writes Context 5 and the TouchKit.dll name to TouchKit1.
            // DriverName keeps its seeded value and no CalibrationData is written.
            find<NumericUpDown>(form, "numericUpDown_ComPort").Value = 5;
            click(form, "button_TouchSetAndReset");

            Assert.Equal(5, Registry.GetValue(TouchKit1, "Context", null));
            Assert.Equal("TouchKit.dll", Registry.GetValue(TouchKit1, "Dll", null));
            Assert.Equal("Touchs.dll", Registry.GetValue(Touch, "DriverName", null));
            Assert.Null(Registry.GetValue(Touch, "CalibrationData", null));
        }

        [Fact]
        public void MissingDriverFileShowsAMessageAndWritesNoDriver() {
            Form form = showForm();
            Form shown = null;
            // Windows Forms timer ticks run on the UI message loop, so during the click they fire
            // only if the click itself pumps messages, as a modal window does. The assertion on
            // shown therefore passes only if the click opens such a window, and closing it lets
            // the click return.
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += (sender, e) => {
                // Any open form other than the main one counts. The timer keeps polling every 100
                // ms until it finds one.
                shown = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open != form);
                if (shown != null) {
                    timer.Stop();
                    shown.Close();
                }
            };
            find<CheckBox>(form, "checkBox_UseUSB_Touch").CheckState = CheckState.Checked;
            timer.Start();
            click(form, "button_TouchSetAndReset");

            Assert.NotNull(shown);
            Assert.Null(Registry.GetValue(Touch, "DriverName", null));
        }
    }
}
