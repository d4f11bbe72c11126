/*
 * Runs as a Windows service that removes registry entries and driver files for several printer
 * models on request, and adjusts one printer queue when a matching USB device appears. Main hands
 * an instance to ServiceBase.Run. The constructor prepares the Application event log source and
 * the service name, OnStart starts two WMI watchers, and OnStop stops them. Custom control codes
 * 128, 129 and 130 route to the delete methods. Each delete method opens keys under HKLM with
 * write access and passes matched subkeys to DeleteKeyTree, which logs each outcome. Information
 * entries use event ID 400 and errors use 401.
 */
using System;
using System.Collections.Specialized;
using System.Management;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using Microsoft.Win32;


namespace VelroNo
{
    /// <summary>
    /// Bit flags passed to MoveFileEx, with the Win32 values, so they can be combined. Only
    /// MOVEFILE_DELAY_UNTIL_REBOOT is used below.
    /// </summary>
    enum MoveFileFlags
    {
        MOVEFILE_REPLACE_EXISTING = 0x00000001,
        MOVEFILE_COPY_ALLOWED = 0x00000002,
        MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004,
        MOVEFILE_WRITE_THROUGH = 0x00000008
    }

    /// <summary>
    /// With SetLastError = true, Marshal.GetLastWin32Error can read the failure code after a false
    /// return. The caller below only checks the returned bool.
    /// </summary>
    static class NativeMethods
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

    }

    /// <summary>
    /// The service itself. The two watcher fields are shared by OnStart, OnStop and
    /// DeviceInsertedEvent, and all logging goes through ServiceBase.EventLog.
    /// </summary>
    internal class Program : ServiceBase
    {
        /// <summary>
        /// Both watchers stay null until OnStart assigns them. OnStop and the insert handler
        /// therefore need OnStart to have completed first.
        /// </summary>
        ManagementEventWatcher insertWatcher = null;
        ManagementEventWatcher removeWatcher = null;

        /// <summary>
        /// Event source and log name. The constructor assigns the same values again, and most entry
        /// points copy them into EventLog before writing.
        /// </summary>
        string sSource = "Midetia Device Service";
        string sLog = "Application";

        /*****************************************************************************
         * FUNCTION NAME: Main
         * DESCRIPTION  : Main function
         ****************************************************************************/
        static void Main(string[] args)
        {
            // Run blocks and dispatches the start, stop and custom commands from the service
            // control manager to the overrides below, until the service stops.
            ServiceBase.Run(new Program());
        }

        /*****************************************************************************
         * FUNCTION NAME: Program
         * DESCRIPTION  : Program constructor
         ****************************************************************************/
        public Program()
        {
            sSource = "Midetia Device Service";
            sLog = "Application";

            // Creating an event source needs administrative rights, so it runs only when the
            // source is missing. Later starts reuse the existing registration.
            if (!System.Diagnostics.EventLog.SourceExists(sSource))
            {
                System.Diagnostics.EventLog.CreateEventSource(sSource, sLog);
            }
            EventLog.Source = sSource;
            EventLog.Log = sLog;

            EventLog.WriteEntry("Program Start", System.Diagnostics.EventLogEntryType.Information, 400);

            try
            {
                // The control manager matches the running service by this name, so it must equal
                // the installer's ServiceName. The catch logs the error and rethrows, so
                // construction still fails.
                ServiceName = "Midetia Device Service";
            }
            catch (Exception e)
            {
                EventLog.WriteEntry("Program : " + e.Message, System.Diagnostics.EventLogEntryType.Error, 401);
                throw;
            }
        }

        /*****************************************************************************
         * FUNCTION NAME: OnStart
         * DESCRIPTION  : Windows service OnStart
         ****************************************************************************/
        protected override void OnStart(string[] args)
        {
            EventLog.Source = sSource;
            EventLog.Log = sLog;

            EventLog.WriteEntry("OnStart Start", System.Diagnostics.EventLogEntryType.Information, 400);

            // WITHIN 2 makes WMI poll for new Win32_USBHub instances every two seconds, so an
            // insertion can be reported up to about two seconds late.
            WqlEventQuery insertQuery = new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBHub'");
            insertWatcher = new ManagementEventWatcher(insertQuery);
            insertWatcher.EventArrived += new EventArrivedEventHandler(DeviceInsertedEvent);
            // Start begins an asynchronous subscription. DeviceInsertedEvent is then raised for
            // each matching event until Stop is called, which the insert handler can also do.
            insertWatcher.Start();

            // Same polling for removed hubs. DeviceRemovedEvent only logs and prints the
            // properties.
            WqlEventQuery removeQuery = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBHub'");
            removeWatcher = new ManagementEventWatcher(removeQuery);
            removeWatcher.EventArrived += new EventArrivedEventHandler(DeviceRemovedEvent);
            removeWatcher.Start();
        }

        /*****************************************************************************
         * FUNCTION NAME: OnStop
         * DESCRIPTION  : Windows service OnStop
         ****************************************************************************/
        protected override void OnStop()
        {
            EventLog.Source = sSource;
            EventLog.Log = sLog;

            EventLog.WriteEntry("OnStop Start", System.Diagnostics.EventLogEntryType.Information, 400);

            // Both fields must be non-null here. A watcher the insert handler already stopped is
            // simply stopped again.
            insertWatcher.Stop();
            removeWatcher.Stop();
        }

        /*****************************************************************************
         * FUNCTION NAME: OnCustomCommand
         * DESCRIPTION  : Windows service handle custom commands
         ****************************************************************************/
        protected override void OnCustomCommand(int command)
        {
            // The control manager delivers codes 128 to 255 as custom commands. Codes other than
            // 128, 129 and 130 are only logged.
            EventLog.Source = sSource;
            EventLog.Log = sLog;

            EventLog.WriteEntry("OnCustomCommand Start", System.Diagnostics.EventLogEntryType.Information, 400);

            EventLog.WriteEntry("OnCustomCommand: command " + command.ToString(), System.Diagnostics.EventLogEntryType.Information, 400);

            // The checks are separate ifs, but a code can equal only one value, so at most one
            // branch runs.
            if (command == 128) // delete PR2 keys
            {
                DeletePR2Keys();
            }

            if (command == 129) // delete PRT-100 keys
            {
                // For code 129, registry cleanup runs before file cleanup. The file step stops and
                // restarts the print spooler.
                DeletePRT100Keys();
                DeletePRT100Files();
            }

            if (command == 130) // delete PR2's Scan keys
            {
                DeletePR2ScanKeys();
            }
        }

        /*****************************************************************************
         * FUNCTION NAME: DeletePR2Keys
         * DESCRIPTION  : Delete all PR2 keys from registry
         ****************************************************************************/
        public void DeletePR2Keys()
        {
            // Runs six independent passes over HKLM. Each pass opens a parent key with write
            // access, logs an error if it is missing, and continues with the next pass. Only the
            // first pass feeds the second: it collects the PRINTENUM subkey names whose
            // FriendlyName matched, so the DeviceClasses entries naming them can be removed too.
            RegistryKey RegKey;
            RegistryKey RegKey2 = null;

            EventLog.Source = sSource;
            EventLog.Log = sLog;

            EventLog.WriteEntry("DeletePRKeys Start", System.Diagnostics.EventLogEntryType.Information, 400);

            RegKey = Registry.LocalMachine;

            String hwIDResult = "";
            bool found = false;
            string subKeyToDelete = "";

            StringCollection subKeyToDeleteList = new StringCollection();

            // ReadWriteSubTree gives this handle the write access that DeleteSubKeyTree needs on
            // its children.
            RegKey2 = RegKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\SWD\PRINTENUM", RegistryKeyPermissionCheck.ReadWriteSubTree);

            if (RegKey2 != null)
            {
                String[] sPrintSubKeys = RegKey2.GetSubKeyNames();
                foreach (string s in sPrintSubKeys)
                {
                    // Opened read-only, because only the FriendlyName value is read from it.
                    RegistryKey RegKey3 = RegKey2.OpenSubKey(s);

                    // A subkey that cannot be opened ends the scan, so the subkeys after it are
                    // not examined.
                    if (RegKey3 == null)
                        break;

                    string[] sValues = RegKey3.GetValueNames();
                    foreach (string val in sValues)
                    {
                        // The value name is checked before reading, so GetValue runs only when
                        // FriendlyName exists.
                        if (val.Equals("FriendlyName"))
                        {
                            hwIDResult = (string)RegKey3.GetValue("FriendlyName");
                            // Contains is a case-sensitive substring test. A FriendlyName that has
                            // extra text before or after one of the three model strings still
                            // matches.
                            if (hwIDResult.Contains("Midetia PR2") || hwIDResult.Contains("Midetia IBM X24") || hwIDResult.Contains("Midetia IBM PPII"))
                            {
                                subKeyToDelete = s;
                                subKeyToDeleteList.Add(s);
                                found = true;
                                // Once a match is found, the rest of this subkey's values are
                                // skipped.
                                break;
                            }
                        }
                    }
                    // The subkey handle is closed before its tree is deleted through the parent.
                    RegKey3.Close();
                    if (found)
                    {
                        // Deleting inside the loop leaves the iteration intact, because it walks
                        // the array GetSubKeyNames returned, not the live key. The flag is reset
                        // so the next subkey starts unmatched.
                        DeleteKeyTree(RegKey2, subKeyToDelete);
                        found = false;
                    }
                }
                RegKey2.Close();
            }
            else
            {
                EventLog.WriteEntry("DeletePRKeys error open SYSTEM\\CurrentControlSet\\Enum\\SWD\\PRINTENUM", System.Diagnostics.EventLogEntryType.Error, 401);
            }

            // A name is added before DeleteKeyTree runs, so it is still used here even if its
            // PRINTENUM deletion failed.
            if (subKeyToDeleteList.Count > 0)
            {
                RegKey2 = RegKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\DeviceClasses\{0ecef634-6ef0-472a-8085-5ad023ecbccd}", RegistryKeyPermissionCheck.ReadWriteSubTree);

                if (RegKey2 != null)
                {
                    string[] sDevices = RegKey2.GetSubKeyNames();
                    foreach (string sDev in sDevices)
                    {
                        foreach (string del in subKeyToDeleteList)
                        {
                            // An entry is removed when its name contains any collected name. The
                            // break keeps one entry from being deleted twice when it contains more
                            // than one collected name.
                            if (sDev.Contains(del))
                            {
                                DeleteKeyTree(RegKey2, sDev);
                                break;
                            }
                        }
                    }
                    RegKey2.Close();
                }
                else
                {
                    EventLog.WriteEntry("DeletePRKeys error open SYSTEM\\CurrentControlSet\\Control\\DeviceClasses\\{0ecef634-6ef0-472a-8085-5ad023ecbccd}", System.Diagnostics.EventLogEntryType.Error, 401);
                }
            }
            else
            {
                // This branch is also reached when PRINTENUM could not be opened, because the list
                // then stays empty. In that case both the error and this entry are logged.
                EventLog.WriteEntry("DeletePRKeys SYSTEM\\CurrentControlSet\\Enum\\SWD\\PRINTENUM already empty.", System.Diagnostics.EventLogEntryType.Information, 400);
            }

            RegKey2 = RegKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USBPRINT", RegistryKeyPermissionCheck.ReadWriteSubTree);

            if (RegKey2 != null)
            {
                // Exact child names, not substring matches. Names that do not exist only produce a
                // "Not present" entry from DeleteKeyTree.
                DeleteKeyTree(RegKey2, "MidetiaIBM_X24");
                DeleteKeyTree(RegKey2, "MidetiaIBM_PPII");
                DeleteKeyTree(RegKey2, "MidetiaPR2");
                DeleteKeyTree(RegKey2, "UnknownPrinter");
                RegKey2.Close();
            }
            else
            {
                EventLog.WriteEntry("DeletePRKeys error open SYSTEM\\CurrentControlSet\\Enum\\USBPRINT", System.Diagnostics.EventLogEntryType.Error, 401);
            }

            RegKey2 = RegKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB", RegistryKeyPermissionCheck.ReadWriteSubTree);

            if (RegKey2 != null)
            {
                // Exact device keys under Enum\USB. PID_0037 is also the single key
                // DeletePR2ScanKeys removes.
                DeleteKeyTree(RegKey2, "VID_0B3C&PID_0001");
                DeleteKeyTree(RegKey2, "VID_0B3C&PID_0030");
                DeleteKeyTree(RegKey2, "VID_0B3C&PID_0031");
                DeleteKeyTree(RegKey2, "VID_0B3C&PID_0037");
                RegKey2.Close();
            }
            else
            {
                EventLog.WriteEntry("DeletePRKeys error open SYSTEM\\CurrentControlSet\\Enum\\USB", System.Diagnostics.EventLogEntryType.Error, 401);
            }

            RegKey2 = RegKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\DeviceClasses\{28d78fad-5a12-11d1-ae5b-0000f803a8c2}", RegistryKeyPermissionCheck.ReadWriteSubTree);

            if (RegKey2 != null)
            {
                string[] sDevices = RegKey2.GetSubKeyNames();
                foreach (string sDev in sDevices)
                {
                    // Substring match on interface entries. Only three of the four product IDs
                    // removed from Enum\USB above are listed here; PID_0037 is not.
                    if (sDev.Contains("VID_0B3C&PID_0001") || sDev.Contains("VID_0B3C&PID_0030") || sDev.Contains("VID_0B3C&PID_0031"))
                    {
                        DeleteKeyTree(RegKey2, sDev);
                    }
                }
                RegKey2.Close();
            }
            else
            {
                EventLog.WriteEntry("DeletePRKeys error open SYSTEM\\CurrentControlSet\\Control\\DeviceClasses\\{28d78fad-5a12-11d1-ae5b-0000f803a8c2}", System.Diagnostics.EventLogEntryType.Error, 401);
            }

            RegKey2 = RegKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers", RegistryKeyPermissionCheck.ReadWriteSubTree);

            if (RegKey2 != null)
            {
                string[] sDevices = RegKey2.GetSubKeyNames();
                foreach (string sDev in sDevices)
                {
                    // Queue names are matched by substring, so every queue whose name contains
                    // "Midetia IBM" is removed, whatever the model.
                    if (sDev.Contains("Midetia PR2") || sDev.Contains("Midetia IBM"))
                    {
                        DeleteKeyTree(RegKey2, sDev);
                    }
                }
                RegKey2.Close();
            }
            else
            {
                EventLog.WriteEntry("DeletePRKeys error open SYSTEM\\CurrentControlSet\\Control\\Print\\Printers", System.Diagnostics.EventLogEntryType.Error, 401);
            }

            // A single fixed monitor key, removed only if present.
            RegKey2 = RegKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Monitors", RegistryKeyPermissionCheck.ReadWriteSubTree);

            if (RegKey2 != null)
            {
                DeleteKeyTree(RegKey2, "Midetia PR2 Language Monitor");
                RegKey2.Close();
            }
            else
            {
                EventLog.WriteEntry("DeletePRKeys error open SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors", System.Diagnostics.EventLogEntryType.Error, 401);
            }
        }

        /*****************************************************************************
         * FUNCTION NAME: DeletePR2ScanKeys
         * DESCRIPTION  : Delete all PR2 Scan keys from registry
         ****************************************************************************/
        public void DeletePR2ScanKeys()
        {
            // Removes only the one USB device key that DeletePR2Keys also deletes, leaving the
            // printer entries untouched.
            RegistryKey RegKey;
            RegistryKey RegKey2 = null;

            EventLog.Source = sSource;
            EventLog.Log = sLog;

            EventLog.WriteEntry("DeletePR2ScanKeys Start", System.Diagnostics.EventLogEntryType.Information, 400);

            RegKey = Registry.LocalMachine;

            RegKey2 = RegKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB", RegistryKeyPermissionCheck.ReadWriteSubTree);

            if (RegKey2 != null)
            {
                DeleteKeyTree(RegKey2, "VID_0B3C&PID_0037");
                RegKey2.Close();
            }
            else
            {
                EventLog.WriteEntry("DeletePR2ScanKeys error open SYSTEM\\CurrentControlSet\\Enum\\USB", System.Diagnostics.EventLogEntryType.Error, 401);
            }
        }

        /*****************************************************************************
         * FUNCTION NAME: DeletePRT100Files
         * DESCRIPTION  : Delete all PRT-100 files
         ****************************************************************************/
        public void DeletePRT100Files()
        {
            // Stops the print spooler, deletes one .ini file and three driver files from the
            // System folder, queues any driver file still present for deletion at the next reboot,
            // then starts the spooler. Each step has its own try, so a failure is logged and the
            // remaining steps still run.
            EventLog.Source = sSource;
            EventLog.Log = sLog;

            EventLog.WriteEntry("DeletePRT100Files Start", System.Diagnostics.EventLogEntryType.Information, 400);

            // Stop service spooler
            System.ServiceProcess.ServiceController sc = new System.ServiceProcess.ServiceController("Spooler");
            try
            {
                // The spooler is stopped only if it is running. WaitForStatus has no timeout, so
                // it blocks until the stop completes. Any exception, such as missing rights, is
                // logged and the method carries on.
                if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                {
                    sc.Stop();
                    sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped);
                }
            }
            catch (System.Exception e)
            {
                EventLog.WriteEntry("DeletePRT100Files Service stop exception", System.Diagnostics.EventLogEntryType.Information, 400);
            }

            string folder;
            string fileOfFolder;

            // The trailing backslash lets file names be appended directly. For example, a System
            // folder of C:\Windows\system32 gives C:\Windows\system32\PRT100_UI.ini.
            folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + @"\";
            fileOfFolder = folder + "PRT100_UI.ini";

            // A failing delete is only logged, so the spooler is still restarted below.
            try
            {
                if (System.IO.File.Exists(fileOfFolder))
                {
                    EventLog.WriteEntry("DeletePRT100Files Try to delete file " + fileOfFolder, System.Diagnostics.EventLogEntryType.Information, 400);
                    System.IO.File.Delete(fileOfFolder);
                }
            }
            catch (System.Exception e)
            {
                EventLog.WriteEntry("DeletePRT100Files Delete file error, probably is in use.", System.Diagnostics.EventLogEntryType.Information, 400);
            }

            try
            {

                // All three driver deletes share one try, so an exception on one skips the files
                // after it. The reboot pass below still handles whatever remains. The DLL and GPD
                // entries are logged after deleting, the BUD entry before.
                fileOfFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + @"\Spool\drivers\x64\3\PRT100Enhanced.DLL";
                if (System.IO.File.Exists(fileOfFolder))
                {
                    System.IO.File.Delete(fileOfFolder);
                    EventLog.WriteEntry("DeletePRT100Files Try to delete file " + fileOfFolder, System.Diagnostics.EventLogEntryType.Information, 400);
                }

                fileOfFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + @"\Spool\drivers\x64\3\PRT100Enhanced.GPD";
                if (System.IO.File.Exists(fileOfFolder))
                {
                    System.IO.File.Delete(fileOfFolder);
                    EventLog.WriteEntry("DeletePRT100Files Try to delete file " + fileOfFolder, System.Diagnostics.EventLogEntryType.Information, 400);
                }

                fileOfFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + @"\Spool\drivers\x64\3\PRT100Enhanced.BUD";
                if (System.IO.File.Exists(fileOfFolder))
                {
                    EventLog.WriteEntry("DeletePRT100Files Try to delete file " + fileOfFolder, System.Diagnostics.EventLogEntryType.Information, 400);
                    System.IO.File.Delete(fileOfFolder);
                }
            }
            catch (System.Exception e)
            {
                EventLog.WriteEntry("DeletePRT100Files Delete files error, probably are in use.", System.Diagnostics.EventLogEntryType.Information, 400);
            }

            try
            {
                // A null destination with DELAY_UNTIL_REBOOT queues a delete for the next reboot,
                // for each driver file that is still there.
                foreach (string extension in new string[] { "DLL", "GPD", "BUD" })
                {
                    // This builds the same paths as above, because folder already ends with a
                    // separator. For example:
                    // C:\Windows\system32\Spool\drivers\x64\3\PRT100Enhanced.DLL.
                    fileOfFolder = folder + @"Spool\drivers\x64\3\PRT100Enhanced." + extension;
                    // Only files that survived the delete attempt are queued. A false return from
                    // MoveFileEx is logged, and the loop continues with the next extension.
                    if (System.IO.File.Exists(fileOfFolder) && !NativeMethods.MoveFileEx(fileOfFolder, null, MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT))
                    {
                        EventLog.WriteEntry("DeletePRT100Files MoveFileEx  error.", System.Diagnostics.EventLogEntryType.Information, 400);
                    }
                }
            }
            catch (System.Exception e)
            {
                EventLog.WriteEntry("DeletePRT100Files MoveFileEx  error.", System.Diagnostics.EventLogEntryType.Information, 400);
            }

            try
            {
                // Start is called whether or not the spooler was running when the method began. An
                // exception here is logged.
                sc.Start();
                sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running);
            }
            catch(System.Exception e)
            {
                EventLog.WriteEntry("DeletePRT100Files Service start exception", System.Diagnostics.EventLogEntryType.Information, 400);
            }
            // Releases the controller's handle. Every earlier failure is caught, so execution
            // reaches this line.
            sc.Dispose();
        }

        /*****************************************************************************
         * FUNCTION NAME: DeletePRT100Keys
         * DESCRIPTION  : Delete all PRT-100 keys from registry
         ****************************************************************************/
        public void DeletePRT100Keys()
        {
            // Follows the same pass structure as DeletePR2Keys, with different names. It adds a
            // pass over PrinterMigration keyed on QueueName and removes a print processor under
            // both the x86 and x64 environments.
            RegistryKey RegKey;
            RegistryKey RegKey2 = null;

            EventLog.Source = sSource;
            EventLog.Log = sLog;

            EventLog.WriteEntry("DeletePRT100Keys Start", System.Diagnostics.EventLogEntryType.Information, 400);

            RegKey = Registry.LocalMachine;
            
            String hwIDResult = "";
            bool found = false;
            string subKeyToDelete = "";

            StringCollection subKeyToDeleteList = new StringCollection();

            RegKey2 = RegKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\SWD\PRINTENUM", RegistryKeyPermissionCheck.ReadWriteSubTree);

            if (RegKey2 != null)
            {
                String[] sPrintSubKeys = RegKey2.GetSubKeyNames();
                foreach (string s in sPrintSubKeys)
                {
                    RegistryKey RegKey3 = RegKey2.OpenSubKey(s);

                    if (RegKey3 == null)
                        break;

                    string[] sValues = RegKey3.GetValueNames();
                    foreach (string val in sValues)
                    {
                        if (val.Equals("FriendlyName"))
                        {
                            hwIDResult = (string)RegKey3.GetValue("FriendlyName");
                           
                            // Substring match on FriendlyName, so renamed copies of either queue
                            // name also match.
                            if (hwIDResult.Contains("PRT100 Enhanced") || hwIDResult.Contains("Custom KUBE 80mm (200dpi)"))
                            {
                                subKeyToDelete = s;
                                subKeyToDeleteList.Add(s);
                                found = true;
                                break;
                            }
                        }
                    }
                    RegKey3.Close();
                    if (found)
                    {
                        DeleteKeyTree(RegKey2, subKeyToDelete);
                        found = false;
                    }
                }
                RegKey2.Close();
            }
            else
            {
                EventLog.WriteEntry("DeletePRT100Keys error open SYSTEM\\CurrentControlSet\\Enum\\SWD\\PRINTENUM", System.Diagnostics.EventLogEntryType.Error, 401);
            }

            if (subKeyToDeleteList.Count > 0)
            {
                RegKey2 = RegKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\DeviceClasses\{0ecef634-6ef0-472a-8085-5ad023ecbccd}", RegistryKeyPermissionCheck.ReadWriteSubTree);

                if (RegKey2 != null)
                {
                    string[] sDevices = RegKey2.GetSubKeyNames();
                    foreach (string sDev in sDevices)
                    {
                        foreach (string del in subKeyToDeleteList)
                        {
                            if (sDev.Contains(del))
                            {
                                DeleteKeyTree(RegKey2, sDev);
                                break;
                            }
                        }
                    }
                    RegKey2.Close();
                }
                else
                {
                    EventLog.WriteEntry("DeletePRT100Keys error open SYSTEM\\CurrentControlSet\\Control\\DeviceClasses\\{0ecef634-6ef0-472a-8085-5ad023ecbccd}", System.Diagnostics.EventLogEntryType.Error, 401);
                }
            }
            else
            {
                EventLog.WriteEntry("DeletePRT100Keys SYSTEM\\CurrentControlSet\\Enum\\SWD\\PRINTENUM already empty.", System.Diagnostics.EventLogEntryType.Information, 400);
            }

            // The list is emptied so the migration pass starts empty. The flag is already false
            // after the previous loop.
            subKeyToDeleteList.Clear();

            // Unlike the other passes, a missing PrinterMigration key logs nothing.
            RegKey2 = RegKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Print\PrinterMigration", RegistryKeyPermissionCheck.ReadWriteSubTree);

            if (RegKey2 != null)
            {
                String[] sPrintSubKeys = RegKey2.GetSubKeyNames();
                foreach (string s in sPrintSubKeys)
                {
                    // Same scan as PRINTENUM: read-only open, and a subkey that cannot be opened
                    // ends the loop.
                    RegistryKey RegKey3 = RegKey2.OpenSubKey(s);

                    if (RegKey3 == null)
                        break;

                    string[] sValues = RegKey3.GetValueNames();
                    foreach (string val in sValues)
                    {
                        // Migration entries are identified by their QueueName value, not by
                        // FriendlyName.
                        if (val.Equals("QueueName"))
                        {
                            hwIDResult = (string)RegKey3.GetValue("QueueName");
                           
                            if (hwIDResult.Contains("Custom KUBE 80mm (200dpi)"))
                            {
                                subKeyToDelete = s;
                                subKeyToDeleteList.Add(s);
                                found = true;
                                break;
                            }
                        }
                    }
                    RegKey3.Close();
                    if (found)
                    {
                        DeleteKeyTree(RegKey2, subKeyToDelete);
                        found = false;
                    }
                }
                RegKey2.Close();
            }

            
            RegKey2 = RegKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USBPRINT", RegistryKeyPermissionCheck.ReadWriteSubTree);

            if (RegKey2 != null)
            {
                // Exact child names. "UnknownPrinter" is also removed by DeletePR2Keys, so
                // whichever method runs first deletes it.
                DeleteKeyTree(RegKey2, "MidetiaPRT_100");
                DeleteKeyTree(RegKey2, "UnknownPrinter");
                RegKey2.Close();
            }
            else
            {
                EventLog.WriteEntry("DeletePRT100Keys error open SYSTEM\\CurrentControlSet\\Enum\\USBPRINT", System.Diagnostics.EventLogEntryType.Error, 401);
            }

            RegKey2 = RegKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB", RegistryKeyPermissionCheck.ReadWriteSubTree);

            if (RegKey2 != null)
            {
                // PID_0017 is the same device ID that DeviceInsertedEvent reacts to.
                DeleteKeyTree(RegKey2, "VID_0B3C&PID_0017");
                RegKey2.Close();
            }
            else
            {
                EventLog.WriteEntry("DeletePRT100Keys error open SYSTEM\\CurrentControlSet\\Enum\\USB", System.Diagnostics.EventLogEntryType.Error, 401);
            }

            RegKey2 = RegKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\DeviceClasses\{28d78fad-5a12-11d1-ae5b-0000f803a8c2}", RegistryKeyPermissionCheck.ReadWriteSubTree);

            if (RegKey2 != null)
            {
                string[] sDevices = RegKey2.GetSubKeyNames();
                foreach (string sDev in sDevices)
                {
                    // Every interface entry whose name contains the device ID is removed.
                    if (sDev.Contains("VID_0B3C&PID_0017"))
                    {
                        DeleteKeyTree(RegKey2, sDev);
                    }
                }
                RegKey2.Close();
            }
            else
            {
                EventLog.WriteEntry("DeletePRT100Keys error open SYSTEM\\CurrentControlSet\\Control\\DeviceClasses\\{28d78fad-5a12-11d1-ae5b-0000f803a8c2}", System.Diagnostics.EventLogEntryType.Error, 401);
            }

            RegKey2 = RegKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers", RegistryKeyPermissionCheck.ReadWriteSubTree);

            if (RegKey2 != null)
            {
                string[] sDevices = RegKey2.GetSubKeyNames();
                foreach (string sDev in sDevices)
                {
                    // The same two names matched in PRINTENUM are matched here against the printer
                    // queue key names.
                    if (sDev.Contains("Custom KUBE 80mm (200dpi)") || sDev.Contains("PRT100 Enhanced"))
                    {
                        DeleteKeyTree(RegKey2, sDev);
                    }
                }
                RegKey2.Close();
            }
            else
            {
                EventLog.WriteEntry("DeletePRT100Keys error open SYSTEM\\CurrentControlSet\\Control\\Print\\Printers", System.Diagnostics.EventLogEntryType.Error, 401);
            }

            RegKey2 = RegKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Environments\Windows NT x86\Print Processors", RegistryKeyPermissionCheck.ReadWriteSubTree);

            if (RegKey2 != null)
            {
                // The processor is removed under both environments, because each keeps its own
                // Print Processors key.
                DeleteKeyTree(RegKey2, "POSPrintPROCESS");
                RegKey2.Close();
            }
            else
            {
                EventLog.WriteEntry("DeletePRT100Keys error open SYSTEM\\CurrentControlSet\\Control\\Print\\Environments\\Windows NT x86\\Print Processors\\POSPrintPROCESS", System.Diagnostics.EventLogEntryType.Error, 401);
            }

            RegKey2 = RegKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Environments\Windows x64\Print Processors", RegistryKeyPermissionCheck.ReadWriteSubTree);

            if (RegKey2 != null)
            {
                DeleteKeyTree(RegKey2, "POSPrintPROCESS");
                RegKey2.Close();
            }
            else
            {
                // Missing environments are logged as errors, but processing continues.
                EventLog.WriteEntry("DeletePRT100Keys error open SYSTEM\\CurrentControlSet\\Control\\Print\\\\Environments\\Windows x64\\Print Processors\\POSPrintPROCESS", System.Diagnostics.EventLogEntryType.Error, 401);
            }
        }

        /*****************************************************************************
         * FUNCTION NAME: DeleteKeyTree
         * DESCRIPTION  : Delete a registry key tree
         ****************************************************************************/
        public void DeleteKeyTree(RegistryKey RegKey, String KeyTreeToDelete)
        {
            // Writes with whatever Source and Log the caller last set, because this method does
            // not set them. The subkey is opened read-only to check that it exists, then closed
            // before DeleteSubKeyTree runs on the parent. The parent must therefore have been
            // opened writable, as every caller does with ReadWriteSubTree. Only ArgumentException
            // and InvalidOperationException are caught; any other exception reaches the caller.
            EventLog.WriteEntry("DeleteKeyTree deleting.." + KeyTreeToDelete, System.Diagnostics.EventLogEntryType.Information, 400);

            RegistryKey RegKey2 = RegKey.OpenSubKey(KeyTreeToDelete);
            if (RegKey2 != null)
            {
                RegKey2.Close();
                try
                {
                    // Either caught exception logs an error and returns early, so no "Deleted"
                    // entry is written for that key.
                    RegKey.DeleteSubKeyTree(KeyTreeToDelete);
                }
                catch (ArgumentException e)
                {
                    EventLog.WriteEntry("DeleteKeyTree " + KeyTreeToDelete + " Caught ArgumentException " + e.Message, System.Diagnostics.EventLogEntryType.Error, 401);
                    return;
                }
                catch (InvalidOperationException e)
                {
                    EventLog.WriteEntry("DeleteKeyTree " + KeyTreeToDelete + " Caught InvalidOperationException " + e.Message, System.Diagnostics.EventLogEntryType.Error, 401);
                    return;
                }
                EventLog.WriteEntry("DeleteKeyTree " + KeyTreeToDelete + " Deleted", System.Diagnostics.EventLogEntryType.Information, 400);
            }
            else
            {
                EventLog.WriteEntry("DeleteKeyTree " + KeyTreeToDelete + " Not present", System.Diagnostics.EventLogEntryType.Information, 400);
            }
        }

        /// <summary>
        /// Runs on the WMI event thread for each new USB hub. It scans the hub's properties, and
        /// when DeviceID contains PID_0017 it waits for the printer queue's Attributes value to
        /// appear, writes a DWORD to three registry paths, restarts the spooler and stops the
        /// insert watcher. Hubs with other IDs only produce the log entry and console lines.
        /// </summary>
        public void DeviceInsertedEvent(object sender, EventArrivedEventArgs e)
        {
            EventLog.WriteEntry("Device Insert Event", System.Diagnostics.EventLogEntryType.Information, 400);
            ManagementBaseObject instance = (ManagementBaseObject)e.NewEvent["TargetInstance"];
            foreach (PropertyData p in instance.Properties)
            {
                Console.WriteLine(p.Name + " = " + p.Value);

                // The property name is compared case-insensitively (true means ignore case). The
                // value is matched by substring against the device ID.
                if (string.Compare(p.Name, "DeviceID", true) == 0 &&
                   p.Value.ToString().Contains(@"VID_0B3C&PID_0017"))
                {
                    EventLog.WriteEntry("Device ID Insert Event - PRT100 Inserted", System.Diagnostics.EventLogEntryType.Information, 400);

                    string keyAtt = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Print\Printers\Custom KUBE 80mm (200dpi)";
                    string valueAtt = "Attributes";

                    int waitTimeCount = 0;
                    // Registry.GetValue returns null when the key or the value does not exist. The
                    // loop therefore waits for the queue key to exist and to hold an Attributes
                    // value.
                    while (Registry.GetValue(keyAtt, valueAtt, null) == null)
                    {
                        System.Threading.Thread.Sleep(2000);
                        // Pre-increment: the count reaches 100 right after the hundredth
                        // two-second sleep, so the handler gives up after about 200 seconds
                        // without writing anything.
                        if (++waitTimeCount == 100)
                        {
                            EventLog.WriteEntry("Device ID Insert Event - PRT100 reg not created", System.Diagnostics.EventLogEntryType.Information, 400);    
                            return;
                        }
                    }
                    
                    string RegKeyPath = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Print\Printers\Custom KUBE 80mm (200dpi)";
                    // Registry.SetValue creates a key that does not exist. The ControlSet001 and
                    // SOFTWARE paths are therefore written even if they have no queue key yet.
                    Registry.SetValue(RegKeyPath, "Attributes", 4608, RegistryValueKind.DWord);

                    RegKeyPath = @"HKEY_LOCAL_MACHINE\SYSTEM\ControlSet001\Control\Print\Printers\Custom KUBE 80mm (200dpi)";
                    Registry.SetValue(RegKeyPath, "Attributes", 4608, RegistryValueKind.DWord);

                    RegKeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Print\Printers\Custom KUBE 80mm (200dpi)";
                    Registry.SetValue(RegKeyPath, "Attributes", 4608, RegistryValueKind.DWord);

                    EventLog.WriteEntry("Modify Registry info for Kube", System.Diagnostics.EventLogEntryType.Information, 400);

                    System.Threading.Thread.Sleep(2000);

                    System.ServiceProcess.ServiceController sc = new System.ServiceProcess.ServiceController("Spooler");
                    // Unlike DeletePRT100Files, the spooler's status is not checked and there is
                    // no try. Both waits have no timeout and block this handler until the spooler
                    // stops, then runs.
                    sc.Stop();
                    sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped);
                    sc.Start();
                    sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running);
                    sc.Dispose();

                    // The watcher is stopped once the PRT-100 has been handled. Later insertions
                    // are not seen until the service starts again.
                    insertWatcher.Stop();
                    EventLog.WriteEntry("Insert watcher stopped", System.Diagnostics.EventLogEntryType.Information, 400);
                }
            }
        }

        /// <summary>
        /// Only logs the removal and prints each property of the removed hub. It changes no
        /// registry keys or files.
        /// </summary>
        public void DeviceRemovedEvent(object sender, EventArrivedEventArgs e)
        {
            EventLog.WriteEntry("Device Remove Event", System.Diagnostics.EventLogEntryType.Information, 400);
            ManagementBaseObject instance = (ManagementBaseObject)e.NewEvent["TargetInstance"];
            foreach (PropertyData p in instance.Properties)
            {
                Console.WriteLine(p.Name + " = " + p.Value);
            }
        }
    }
}
