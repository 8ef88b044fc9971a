/*
 * Base class for repairs, holding the shared steps that subclasses call from Install and
 * UnInstall. The steps work on files beside the running assembly and on registry keys.
 * ChangeEvn4Xp replaces the UI library on systems older than major version 6. AddReg4Dwg makes
 * sure a MIME content-type key maps to ".dwg". WriteInstallPath and DeleteInstallPath create or
 * remove a per-product key under SOFTWARE in three registry roots. Each of these steps wraps its
 * work in a catch-all, so a failure is silent and the caller goes on with the next step.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Security.AccessControl;
using log4net;
using System.Windows.Forms;
using System.Reflection;
using System.AddIn.Pipeline;

namespace Velnera.Utils
{
    /// <summary>
    /// There are no resources to release here. Derived classes can override Dispose(bool), and the
    /// using blocks in InstallUtils reach it through Dispose.
    /// </summary>
    public abstract class RepairInstall : IDisposable
    {
        #region IDisposable Members

        /// <summary>
        /// 
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {

        }

        #endregion

        #region public bool Install()

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public abstract bool Install();

        #endregion

        #region public bool UnInstall()

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public abstract bool UnInstall();

        #endregion

        #region public virtual bool Repair4Start()

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public virtual bool Repair4Start()
        {
            // This default hook does nothing and reports success unless a subclass overrides it.
            return true;
        }

        #endregion

        #region public virtual bool ManualRepair(string excelExePath, string excelVersion)

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public virtual bool ManualRepair(string excelExePath, string excelVersion)
        {
            // Like Repair4Start, it ignores its arguments and returns true by default.
            return true;
        }

        #endregion

        #region public bool IsWin7System

        /// <summary>
        /// 
        /// </summary>
        public bool IsWin7System
        {
            // True for NT major version 6 and above, so Vista counts as well as Windows 7 and
            // later. XP, at version 5.x, gives false.
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6; }
        }

        #endregion

        #region public void ChangeEvn4Xp()
        /// <summary>
        /// 
        /// </summary>
        public void ChangeEvn4Xp()
        {
            try
            {
                // The XP build of the library, if present, replaces the regular one. The existing
                // file is deleted first because File.Move throws when the destination already
                // exists. Once moved, the XP file is gone, so later runs do nothing.
                if (!IsWin7System)
                {
                    string sourceFileName = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "velnera.base.NetDimension.NanUI.XP.dll");
                    string destFileName = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "velnera.base.NetDimension.NanUI.dll");
                    if (File.Exists(sourceFileName))
                    {
                        if (File.Exists(destFileName))
                        {
                            File.Delete(destFileName);
                        }

                        File.Move(sourceFileName, destFileName);
                    }
                }
            }
            catch (Exception)
            {
                // A locked or read-only file ends up here, and the step is skipped without
                // logging.
                return;
            }
        }
        #endregion

        #region public void AddReg4Dwg()
        /// <summary>
        /// 
        /// </summary>
        public void AddReg4Dwg()
        {
            try
            {
                string subKey = @"MIME";
                // Each level is opened with ExecuteKey rights only to test whether it exists. It
                // is created when missing and closed at once.
                RegistryKey root = Registry.ClassesRoot.OpenSubKey(subKey, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                if (root == null)
                {
                    root = Registry.ClassesRoot.CreateSubKey(subKey);
                }
                root.Close();

                subKey = @"MIME\Database";
                root = Registry.ClassesRoot.OpenSubKey(subKey, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                if (root == null)
                {
                    root = Registry.ClassesRoot.CreateSubKey(subKey);
                }
                root.Close();

                subKey = @"MIME\Database\Content Type";
                root = Registry.ClassesRoot.OpenSubKey(subKey, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                if (root == null)
                {
                    root = Registry.ClassesRoot.CreateSubKey(subKey);
                }
                root.Close();

                subKey = @"MIME\Database\Content Type\application/x-autocad";
                root = Registry.ClassesRoot.OpenSubKey(subKey, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                // A newly created key gets Extension ".dwg" through the writable handle that
                // CreateSubKey returns.
                if (root == null)
                {
                    root = Registry.ClassesRoot.CreateSubKey(subKey);
                    root.SetValue("Extension", ".dwg");
                }
                else
                {
                    // The comparison ignores case, so ".DWG" counts as correct. A missing value,
                    // or one such as ".dxf", causes a reopen with WriteKey rights, because the
                    // handle opened with ExecuteKey rights only allows reading.
                    if (root.GetValue("Extension") == null || root.GetValue("Extension").ToString().ToLower() != ".dwg")
                    {
                        root.Close();
                        root = Registry.ClassesRoot.OpenSubKey(subKey, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.WriteKey);
                        root.SetValue("Extension", ".dwg");
                    }
                }
                root.Close();
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region public void WriteInstallPath(string keyName,string description)
        /// <summary>
        /// 
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="description"></param>
        public void WriteInstallPath(string keyName,string description)
        {
            try
            {
                // The same key is written under HKCU, under HKLM in the process's default view,
                // and under HKLM's 32-bit view. In a 32-bit process the last two are the same
                // place; in a 64-bit process they differ. An exception in one root skips the roots
                // after it.
                WriteInstallPath(Registry.CurrentUser, keyName, description);
                WriteInstallPath(Registry.LocalMachine, keyName, description);

                RegistryKey softReg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                WriteInstallPath(softReg, keyName, description);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="root"></param>
        /// <param name="keyName"></param>
        /// <param name="description"></param>
        private void WriteInstallPath(RegistryKey root,string keyName,string description)
        {
            if (root == null) return;

            // Gives the running assembly's folder with unified separators and no trailing
            // separator. For example, an exe at "C:\x.exe" yields "C:\", which becomes "C:".
            string installPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            installPath = installPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);

            // If SOFTWARE cannot be opened in this root, nothing is written there and only the
            // root is closed.
            RegistryKey tmpSoft = root.OpenSubKey("SOFTWARE", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.WriteKey);
            if (tmpSoft != null)
            {
                // The fixed subkey under SOFTWARE and then the keyName subkey are each opened for
                // writing, or created when absent.
                RegistryKey tmpBellano = tmpSoft.OpenSubKey("Bellano", true);
                if (tmpBellano == null)
                {
                    tmpBellano = tmpSoft.CreateSubKey("Bellano", RegistryKeyPermissionCheck.ReadWriteSubTree);
                }
                
                RegistryKey tmpInstall = tmpBellano.OpenSubKey(keyName,true);
                if (tmpInstall == null)
                {
                    tmpInstall = tmpBellano.CreateSubKey(keyName, RegistryKeyPermissionCheck.ReadWriteSubTree);
                }

                object regData = tmpInstall.GetValue("INSTALLPATH");
                if (regData != null)
                {
                    // Both paths are lowercased, have their separators unified and trailing
                    // separators trimmed before comparison, so a stored "c:/app/" matches "C:\App"
                    // and nothing is rewritten. Only a different path refreshes both values, so a
                    // changed description alone is never written.
                    if (installPath.ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar) != regData.ToString().Trim().ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar))
                    {
                        tmpInstall.SetValue("Description", description);
                        tmpInstall.SetValue("INSTALLPATH", installPath);
                    }
                }
                else
                {
                    // A missing INSTALLPATH value, as on a freshly created key, gets both
                    // Description and INSTALLPATH.
                    tmpInstall.SetValue("Description", description);
                    tmpInstall.SetValue("INSTALLPATH", installPath);
                }

                tmpInstall.Close();
                tmpBellano.Close();
                tmpSoft.Close();
                tmpSoft.Dispose();
            }

            root.Close();
        }
        #endregion

        #region public void DeleteInstallPath(string keyName)
        /// <summary>
        /// 
        /// </summary>
        /// <param name="keyName"></param>
        public void DeleteInstallPath(string keyName)
        {
            try
            {
                // Removes keyName under the same three roots that WriteInstallPath writes to. A
                // throw in one root skips the roots after it.
                DeleteInstallPath(Registry.CurrentUser, keyName);
                DeleteInstallPath(Registry.LocalMachine, keyName);

                RegistryKey softReg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                DeleteInstallPath(softReg, keyName);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="root"></param>
        /// <param name="keyName"></param>
        private void DeleteInstallPath(RegistryKey root, string keyName)
        {
            if (root == null) return;

            // A missing SOFTWARE or Bellano key means nothing to delete; DeleteSubKeyTree with
            // false does not throw when keyName is absent.
            RegistryKey tmpSoft = root.OpenSubKey("SOFTWARE", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.WriteKey);
            if (tmpSoft != null)
            {
                RegistryKey tmpBellano = tmpSoft.OpenSubKey("Bellano", true);
                if (tmpBellano != null)
                {
                    // Removes keyName with all its subkeys and values. The parent key stays even
                    // if it becomes empty.
                    tmpBellano.DeleteSubKeyTree(keyName, false);
                    tmpBellano.Close();
                }

                tmpSoft.Close();
                tmpSoft.Dispose();
            }

            root.Close();
        }
        #endregion

    }
}
