/*
 * Lets the user choose between the built-in touch chip and an external touch (USB, RS232C or
 * internal RS232C), stores the choice in registry values and then starts a power reset. Form1_Load
 * reads the registry into the controls and into the "Old" baseline fields. Every control event
 * calls setChipTouchEnableDisable, which enables the controls for the active mode. It also enables
 * the Set button only when checkSettingChanged finds a difference from that baseline. On Set,
 * getAndSaveUSBTouchData writes the driver name, calibration and serial port,
 * getAndSaveChipTouchData writes the detection and chip settings, and PowerReset.exe is started if
 * it exists.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;

using Microsoft.Win32;
using Galvefen;

namespace TouchSetting {
    public partial class Form1 : Form {
        public Form1() {
            InitializeComponent();
        }

        /// <summary>
        /// true checks Manual and false checks Auto, so exactly one of the pair ends up checked.
        /// </summary>
        private void setRadioButtonAutoManual(Boolean bSelection) {
            radioButton_AutoSelection.Checked = (bSelection ? false : true);
            radioButton_ManualSelection.Checked = (bSelection ? true : false);
        }

        /// <summary>
        /// Only 1 checks TI2007. Any other value, including chip type 2 used for internal RS232C,
        /// checks AK4183.
        /// </summary>
        private void setRadioButtonChipType(int nSelection) {
            radioButton_AK4183.Checked = (nSelection == 1 ? false : true);
            radioButton_TI2007.Checked = (nSelection == 1 ? true : false);
        }

        /// <summary>
        /// The external type codes used across this form are 1 = RS232C, 2 = internal RS232C, and
        /// anything else = USB. For example, a stored Touchp.dll driver gives code 0, which checks
        /// USB.
        /// </summary>
        private void setRadioButtonUsbRs232cTouch(int nSelection) {
            if (nSelection == 1) {
                radioButton_USB_Touch.Checked = false;
                radioButton_RS232C_Touch.Checked = true;
                radioButton_RS232C_LOCAL.Checked = false;
            }
            else if (nSelection == 2) {
                radioButton_USB_Touch.Checked = false;
                radioButton_RS232C_Touch.Checked = false;
                radioButton_RS232C_LOCAL.Checked = true;
            }
            else {
                radioButton_USB_Touch.Checked = true;
                radioButton_RS232C_Touch.Checked = false;
                radioButton_RS232C_LOCAL.Checked = false;
            }
        }

        /// <summary>
        /// Touches only the chip pair; setChipTouchEnableDisable also sets these two and may
        /// override this.
        /// </summary>
        private void setChipRadioButtonEnableDisable(Boolean flag) {
            radioButton_AK4183.Enabled = flag;
            radioButton_TI2007.Enabled = flag;
        }

        /// <summary>
        /// Reads bNew232InternalDriver, so Form1_Load must set that flag before calling this. A
        /// missing or non-integer chipType value leaves 0, because the conversion exception is
        /// swallowed.
        /// </summary>
        private void getDefaultDriverChipType() {
            nChipOldType = 0;
            string strValue = RegistryTool.LoadConfig(Registry.CurrentUser, "GALVEFEN", "TOUCH", "chipType", "");
            if (strValue != "") {
                try {
                    nChipOldType = Convert.ToInt32(strValue);
                }
                catch { }
            }

            // Out-of-range values fall back to AK4183, for example "7" becomes 0.
            if (nChipOldType > 2 || nChipOldType < 0)
                nChipOldType = 0;
            // Chip type 2 only exists with the newer internal driver; on older images it is
            // treated as 0.
            if (!bNew232InternalDriver && nChipOldType == 2)
                nChipOldType = 0;
        }

        //new rs232c internal driver is changed since 2016/7/20
        private Boolean isNew232InternalDriver() {
            // The comparison is strict, so an image dated exactly at the cutoff counts as old and
            // returns false.
            DateTime nNewDriverTime = new DateTime(2016, 7, 20);
            DateTime nImageTime = MainBoard.GetImageVersion();
            if (nImageTime > nNewDriverTime)
                return true;
            else 
                return false;
        }

        /// <summary>
        /// Fits the form to the screen, then loads registry state into the controls and into the
        /// baseline fields that checkSettingChanged and the save methods compare against.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e) {
            string strValue;

            ///////////////////////////////////////////////////////
            //11.19 inch AMS970VA wd, location is modified.
            if (Screen.PrimaryScreen.WorkingArea.Height < this.Height) {
                // The form has AutoScroll set, so content clipped by the smaller height becomes
                // scrollable. The width also grows by 8 pixels.
                this.Height = Screen.PrimaryScreen.WorkingArea.Height;
                this.Width += 8;
            }
            if (Screen.PrimaryScreen.WorkingArea.Width < this.Width) {
                this.Width = Screen.PrimaryScreen.WorkingArea.Width;
            }
            // Each axis that does not fit is pinned to 0, and each axis that fits is centred. For
            // example, a 800x480 working area and a 446x300 form give location (177, 90).
            if (Screen.PrimaryScreen.WorkingArea.Width <= this.Width &&
                Screen.PrimaryScreen.WorkingArea.Height <= this.Height) {
                this.Location = new Point(0, 0);
            }
            else if (Screen.PrimaryScreen.WorkingArea.Width <= this.Width) {
                this.Location = new Point(0, Screen.PrimaryScreen.WorkingArea.Height / 2 - this.Height / 2);
            }
            else if (Screen.PrimaryScreen.WorkingArea.Height <= this.Height) {
                this.Location = new Point(Screen.PrimaryScreen.WorkingArea.Width / 2 - this.Width / 2, 0);
            }
            else {
                this.Location = new Point(Screen.PrimaryScreen.WorkingArea.Width / 2 - this.Width / 2,
                    Screen.PrimaryScreen.WorkingArea.Height / 2 - this.Height / 2);
            }
            //////////////////////////////////////
            bNew232InternalDriver = isNew232InternalDriver();
            // setChipTouchEnableDisable only re-enables this button when bNew232InternalDriver is
            // true, so on old images it stays disabled.
            if (!bNew232InternalDriver)
                radioButton_RS232C_LOCAL.Enabled = false;

            // Must run after bNew232InternalDriver is set, since it uses that flag to reject chip
            // type 2.
            getDefaultDriverChipType();
            // The active driver name decides the external mode, compared case-insensitively.
            // Touchp.dll means USB and Touchs.dll means RS232C. When the value is empty, none of
            // this runs, the checkbox keeps its designer state, and nExTouchOldType stays 0.
            strValue = RegistryTool.LoadConfig(Registry.LocalMachine, "HARDWARE", "DEVICEMAP\\TOUCH", "DriverName", "");
            if (strValue != "") {
                try {
                    if (string.Compare(strValue, "Touchp.dll", true) == 0 || 
                        string.Compare(strValue, "Touchs.dll", true) == 0) {
                        checkBox_UseUSB_Touch.Checked = true;
                        nExTouchOldType = (string.Compare(strValue, "Touchs.dll", true) == 0) ? 1 : 0;
                        numericUpDown_Sensitivity.Enabled = false;
                    }
                    else {
                        // Any other driver name is either internal RS232C, marked by chip type 2,
                        // or the built-in chip, which disables the whole external group.
                        if (nChipOldType == 2 && bNew232InternalDriver) {
                            checkBox_UseUSB_Touch.Checked = true;
                            nExTouchOldType = 2;
                        } else {
                            checkBox_UseUSB_Touch.Checked = false;
                            radioButton_USB_Touch.Enabled = false;
                            radioButton_RS232C_Touch.Enabled = false;
                            radioButton_RS232C_LOCAL.Enabled = false;
                            numericUpDown_ComPort.Enabled = false;
                            numericUpDown_Sensitivity.Enabled = false;
                        }
                    }
                }
                catch {
                }
            }
            // This snapshot is the baseline that getAndSaveUSBTouchData and checkSettingChanged
            // compare the checkbox against.
            bExTouchDataOldValue = checkBox_UseUSB_Touch.Checked;
            setRadioButtonUsbRs232cTouch(nExTouchOldType);

            // Internal RS232C keeps its port and sensitivity under the user TOUCH key; the other
            // modes read the port from the TouchKit1 Context value. A stored value outside the
            // control's range makes the Value setter throw, and the catch keeps the designer
            // defaults (port 6, sensitivity 5).
            if (nExTouchOldType == 2) {
                strValue = RegistryTool.LoadConfig(Registry.CurrentUser, "GALVEFEN", "TOUCH", "ComPortNo", "");
                if (strValue != "") {
                    try {
                        numericUpDown_ComPort.Value = Convert.ToDecimal(strValue);
                    }
                    catch {
                    }
                }

                strValue = RegistryTool.LoadConfig(Registry.CurrentUser, "GALVEFEN", "TOUCH", "MaxReadCount", "");
                if (strValue != "") {
                    try {
                        numericUpDown_Sensitivity.Value = Convert.ToDecimal(strValue);
                    }
                    catch {
                    }
                }
            }
            else {
                strValue = RegistryTool.LoadConfig(Registry.LocalMachine, "DRIVERS", "BuiltIn\\TouchKit1", "Context", "");
                if (strValue != "") {
                    try {
                        numericUpDown_ComPort.Value = Convert.ToDecimal(strValue);
                    }
                    catch {
                    }
                }
            }

            // Baselines are taken after loading, so an untouched form compares equal to them.
            nSensitivityOldVal = (int)numericUpDown_Sensitivity.Value;
            nComPortOldNo = (int)numericUpDown_ComPort.Value;

            // 1 means manual and any other integer means auto. A missing or unparsable value
            // leaves the field at its default of 0.
            strValue = RegistryTool.LoadConfig(Registry.CurrentUser, "GALVEFEN", "TOUCH", "ManualDetect", "");
            if (strValue != "") {
                try {
                    nTouchSelectionOld = (Convert.ToInt32(strValue) == 1 ? 1 : 0);
                }
                catch {
                }
            }
            setRadioButtonAutoManual(nTouchSelectionOld == 1);
            setRadioButtonChipType(nChipOldType);

            // The setters above fire CheckedChanged handlers while the baselines are only partly
            // loaded. These two calls recompute the enable state and the Set button from the final
            // values.
            setChipRadioButtonEnableDisable(radioButton_ManualSelection.Checked);
            setChipTouchEnableDisable(!checkBox_UseUSB_Touch.Checked);

        }

        /// <summary>
        /// Counts commas, which the calibration strings use one per pair. For example, "1,2 3,4"
        /// gives 2, and an empty string gives 0.
        /// </summary>
        private int getCalPairCount(string calData) {
            int i;
            int nCommaCnt = 0;

            for (i = 0; i < calData.Length; i++) {
                if (calData[i] == ',')
                    nCommaCnt++;
            }

            return nCommaCnt;
        }

        /// <summary>
        /// Shows a message and returns false at the first driver file missing for the selected
        /// external mode. The internal RS232C option and the built-in chip need no files and return
        /// true.
        /// </summary>
        private bool checkAndShowDllNotExist() {
            if (checkBox_UseUSB_Touch.Checked) {
                if (radioButton_RS232C_Touch.Checked) {
                    if (!System.IO.File.Exists("\\Windows\\TouchKit.dll")) {
                        MessageBox.Show("RS232C External Touch dll file does not exist. filename = \\Windows\\TouchKit.dll");
                        return false;
                    }
                    if (!System.IO.File.Exists("\\Windows\\Touchs.dll")) {
                        MessageBox.Show("RS232C External Touch dll file does not exist. filename = \\Windows\\Touchs.dll");
                        return false;
                    }
                }
                else if (!radioButton_RS232C_LOCAL.Checked) {
                    if (!System.IO.File.Exists("\\Windows\\UsbTouch.dll")) {
                        MessageBox.Show("External USB Touch dll file does not exist. filename = \\Windows\\UsbTouch.dll");
                        return false;
                    }
                    if (!System.IO.File.Exists("\\Windows\\Touchp.dll")) {
                        MessageBox.Show("External USB Touch dll file does not exist. filename = \\Windows\\Touchp.dll");
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Writes the port into Context and sets Dll only for external RS232C. Any other mode
        /// deletes just the Dll value and leaves Context in place.
        /// </summary>
        private void saveSerialTouchDataToReg() {
            if (checkBox_UseUSB_Touch.Checked && radioButton_RS232C_Touch.Checked) {
                RegistryTool.SaveConfig(Registry.LocalMachine, "DRIVERS", "BuiltIn\\TouchKit1", "Context", Convert.ToInt32(numericUpDown_ComPort.Value));
                RegistryTool.SaveConfig(Registry.LocalMachine, "DRIVERS", "BuiltIn\\TouchKit1", "Dll", "TouchKit.dll");
            }
            else {
                RegistryTool.DeleteSubKeyValue(Registry.LocalMachine, "DRIVERS", "BuiltIn\\TouchKit1", "Dll");
            }
        }

        /// <summary>
        /// Returns true only when it wrote new driver and calibration values. It does nothing when
        /// neither the checkbox nor the external type differs from the loaded baseline.
        /// </summary>
        private Boolean getAndSaveUSBTouchData() {
            int nExternalType = 0;
            string driverName, oldCalData, calData;
            int nNewCalDataPairCnt, nOldCalDataPairCount;

            //check external touch type
            if (radioButton_RS232C_Touch.Checked)
                nExternalType = 1;
            // The RS232C buttons are checked after defaulting to 0, giving the same codes that
            // Form1_Load stored in nExTouchOldType.
            if (radioButton_RS232C_LOCAL.Checked)
                nExternalType = 2;
            
            //check external touch use setting.
            if (bExTouchDataOldValue == checkBox_UseUSB_Touch.Checked &&
                nExTouchOldType == nExternalType) {
                //the external touch setting is unchanged, in this case, just save the external touch com port setting.
                if (nExternalType == 1) {
                    // With the mode unchanged, only an external RS232C port change is written
                    // here. Port changes for internal RS232C are written by
                    // getAndSaveChipTouchData.
                    if (nComPortOldNo != (int)numericUpDown_ComPort.Value) {
                        saveSerialTouchDataToReg();
                    }
                }
                return false;
            }
            else {
                // A missing driver file aborts before any registry write, so the driver name and
                // calibration stay as they were.
                if (!checkAndShowDllNotExist())
                    return false;

                //check rs232 force touch usage.
                driverName = "tchproxy.dll";
                // These names mirror what Form1_Load reads back. tchproxy.dll is used for no
                // external touch and for internal RS232C, Touchs.dll for RS232C, and Touchp.dll
                // for USB.
                if (checkBox_UseUSB_Touch.Checked) {
                    if (radioButton_RS232C_Touch.Checked) {
                        driverName = "Touchs.dll";
                    }
                    else if (radioButton_RS232C_LOCAL.Checked) {
                        driverName = "tchproxy.dll";
                    }
                    else
                        driverName = "Touchp.dll";
                }
                RegistryTool.SaveConfig(Registry.LocalMachine, "HARDWARE", "DEVICEMAP\\TOUCH", "DriverName", driverName);

                //setting new calibration data
                oldCalData = RegistryTool.LoadConfig(Registry.LocalMachine, "HARDWARE", "DEVICEMAP\\TOUCH", "OldCalData", "");
                // The stored backup becomes the active CalibrationData and the current data
                // becomes the backup, so switching modes back and forth swaps the two
                // calibrations.
                calData = RegistryTool.LoadConfig(Registry.LocalMachine, "HARDWARE", "DEVICEMAP\\TOUCH", "CalibrationData", "");
                // The expected comma count is 4 for external USB or RS232C and 5 otherwise. A
                // backup with a different count is replaced by a fixed default string: the first
                // one for internal RS232C, the second one for every other mode.
                nNewCalDataPairCnt = (checkBox_UseUSB_Touch.Checked && !radioButton_RS232C_LOCAL.Checked) ? 4 : 5;
                nOldCalDataPairCount = getCalPairCount(oldCalData);
                if (nNewCalDataPairCnt != nOldCalDataPairCount) {
                    if (radioButton_RS232C_LOCAL.Checked && checkBox_UseUSB_Touch.Checked)
                        oldCalData = "1035,1061 475,473 1609,477 1603,1637 469,1642";
                    else
                        oldCalData = "2052,2019 867,3189 868,854 3223,840 3233,3184";
                }
                RegistryTool.SaveConfig(Registry.LocalMachine, "HARDWARE", "DEVICEMAP\\TOUCH", "CalibrationData", oldCalData);
                // An empty current calibration is not copied, so the existing backup survives.
                if (calData != "")
                    RegistryTool.SaveConfig(Registry.LocalMachine, "HARDWARE", "DEVICEMAP\\TOUCH", "OldCalData", calData);

                //set rs232c external touch com port.
                saveSerialTouchDataToReg();

                return true;
            }
        }

        /// <summary>
        /// Returns false without writing when external USB or RS232C is active. Internal RS232C is
        /// saved as chip type 2 with its own port and sensitivity.
        /// </summary>
        private Boolean getAndSaveChipTouchData() {
            int nTouchSelection = 0;
            int nChipType;

            if (checkBox_UseUSB_Touch.Checked && !radioButton_RS232C_LOCAL.Checked)
                return false;

            nTouchSelection = (radioButton_ManualSelection.Checked ? 1 : 0);
            if (checkBox_UseUSB_Touch.Checked && radioButton_RS232C_LOCAL.Checked) {
                nChipType = 2;
            }
            else {
                nChipType = (radioButton_TI2007.Checked ? 1 : 0);
            }

            //check chip touch use setting.
            if (nTouchSelectionOld == nTouchSelection &&
                nChipOldType == nChipType &&
                nComPortOldNo == (int)numericUpDown_ComPort.Value && 
                nSensitivityOldVal == (int)numericUpDown_Sensitivity.Value)
                return false;
            else {
                RegistryTool.SaveConfig(Registry.CurrentUser, "GALVEFEN", "TOUCH", "ManualDetect", nTouchSelection);
                RegistryTool.SaveConfig(Registry.CurrentUser, "GALVEFEN", "TOUCH", "chipType", nChipType);
                // Form1_Load reads ComPortNo and MaxReadCount back only in internal RS232C mode,
                // so they are stored only for chip type 2.
                if (nChipType == 2) {
                    RegistryTool.SaveConfig(Registry.CurrentUser, "GALVEFEN", "TOUCH", "ComPortNo", (int)numericUpDown_ComPort.Value);
                    RegistryTool.SaveConfig(Registry.CurrentUser, "GALVEFEN", "TOUCH", "MaxReadCount", (int)numericUpDown_Sensitivity.Value);
                }
                return true;
            }
        }

        /// <summary>
        /// Both save steps run whatever the other returns. The form then closes, with or without
        /// PowerReset.exe present.
        /// </summary>
        private void button_TouchSetAndReset_Click(object sender, EventArgs e) {
            getAndSaveUSBTouchData();
            getAndSaveChipTouchData();
            String resetpath = "\\Tools\\PowerReset.exe";
            if (File.Exists(resetpath)) {
                System.Diagnostics.Process.Start(resetpath, "");
            }
            this.Close();
        }

        private void button_Close_Click(object sender, EventArgs e) {
            this.Close();
        }

        /// <summary>
        /// Returns true at the first control that differs from the Form1_Load baseline, checking
        /// detection, chip, external type, checkbox, port and then sensitivity.
        /// </summary>
        private Boolean checkSettingChanged() {
            int nExternalType = 0;
            int nChipType;

            nExternalType = (radioButton_ManualSelection.Checked ? 1 : 0);
            if (nTouchSelectionOld != nExternalType)
                return true;

            nChipType = (radioButton_TI2007.Checked ? 1 : 0);
            if (nChipOldType != nChipType)
                return true;

            if (radioButton_RS232C_Touch.Checked)
                nExternalType = 1;
            else if (radioButton_RS232C_LOCAL.Checked)
                nExternalType = 2;
            else
                nExternalType = 0;
            if (nExTouchOldType != nExternalType)
                return true;

            if (bExTouchDataOldValue != checkBox_UseUSB_Touch.Checked)
                return true;

            if (nComPortOldNo != (int)numericUpDown_ComPort.Value)
                return true;

            if (nSensitivityOldVal != (int)numericUpDown_Sensitivity.Value)
                return true;

            return false;
        }

        /// <summary>
        /// flag is true in built-in chip mode, where the chip controls are enabled and the external
        /// ones disabled, and false in external mode, the reverse. Every control handler funnels
        /// here, so each edit also refreshes the Set button.
        /// </summary>
        private void setChipTouchEnableDisable(Boolean flag) {
            radioButton_AutoSelection.Enabled = flag;
            radioButton_ManualSelection.Enabled = flag;
            radioButton_AK4183.Enabled = flag;
            radioButton_TI2007.Enabled = flag;

            radioButton_RS232C_Touch.Enabled = !flag;
            if (bNew232InternalDriver)
                radioButton_RS232C_LOCAL.Enabled = !flag;
            numericUpDown_ComPort.Enabled = (radioButton_RS232C_Touch.Checked || radioButton_RS232C_LOCAL.Checked ? true : false);
            // Sensitivity applies only to the internal RS232C option.
            numericUpDown_Sensitivity.Enabled = (radioButton_RS232C_LOCAL.Checked ? true : false);
            radioButton_USB_Touch.Enabled = !flag;
            // In built-in mode, the chip buttons are further limited to manual selection.
            if (flag)
                setChipRadioButtonEnableDisable(radioButton_ManualSelection.Checked);
            // The port box is enabled only when a checked serial option is also enabled. In
            // built-in mode it stays disabled even if a serial button remains checked.
            numericUpDown_ComPort.Enabled = ((radioButton_RS232C_Touch.Checked && radioButton_RS232C_Touch.Enabled) || 
                (radioButton_RS232C_LOCAL.Checked && radioButton_RS232C_LOCAL.Enabled) ? true : false);

            // The Set button stays disabled until some control differs from the loaded baseline.
            button_TouchSetAndReset.Enabled = checkSettingChanged();

        }

        /// <summary>
        /// This fires both when Auto becomes checked and when it becomes unchecked. The call below
        /// then re-decides the chip buttons from the Manual state.
        /// </summary>
        private void radioButton_AutoSelection_CheckedChanged(object sender, EventArgs e) {
            setChipRadioButtonEnableDisable(false);
            setChipTouchEnableDisable(!checkBox_UseUSB_Touch.Checked);
        }

        private void radioButton_ManualSelection_CheckedChanged(object sender, EventArgs e) {
            setChipRadioButtonEnableDisable(true);
            setChipTouchEnableDisable(!checkBox_UseUSB_Touch.Checked);
        }

        private void radioButton_AK4183_CheckedChanged(object sender, EventArgs e) {
            setChipTouchEnableDisable(!checkBox_UseUSB_Touch.Checked);
        }

        private void radioButton_TI2007_CheckedChanged(object sender, EventArgs e) {
            setChipTouchEnableDisable(!checkBox_UseUSB_Touch.Checked);
        }

        private void radioButton_USB_Touch_CheckedChanged(object sender, EventArgs e) {
            setChipTouchEnableDisable(!checkBox_UseUSB_Touch.Checked);
        }

        private void radioButton_RS232C_Touch_CheckedChanged(object sender, EventArgs e) {
            setChipTouchEnableDisable(!checkBox_UseUSB_Touch.Checked);
        }

        private void radioButton_RS232C_LOCAL_CheckedChanged(object sender, EventArgs e) {
            setChipTouchEnableDisable(!checkBox_UseUSB_Touch.Checked);
        }

        private void checkBox_UseUSB_Touch_CheckStateChanged(object sender, EventArgs e) {
            setChipTouchEnableDisable(!checkBox_UseUSB_Touch.Checked);
        }

        /// <summary>
        /// A port change alone can enable Set, since checkSettingChanged compares the port with
        /// nComPortOldNo.
        /// </summary>
        private void numericUpDown_ComPort_ValueChanged(object sender, EventArgs e) {
            setChipTouchEnableDisable(!checkBox_UseUSB_Touch.Checked);
        }
    }
}
