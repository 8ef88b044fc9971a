/*
 * Concrete repair for the "tst" type. Install runs its steps in a fixed order: swap in the XP UI
 * library on systems older than major version 6, register the DWG content type, promote the 64-bit
 * exe, clear the FIPS policy flag, then record the install path under the key "Tst". UnInstall
 * removes that key. Both methods log any exception that reaches them and then report false.
 */
using System;
using log4net;
using Microsoft.Win32;
using System.IO;
using System.Security.AccessControl;
using System.Reflection;

namespace Velnera.Utils
{
    public class RepairImageGallery:RepairInstall
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(RepairImageGallery));

        /// <summary>
        /// 
        /// </summary>
        public RepairImageGallery()
        {

        }

        #region public bool Install()

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public override bool Install()
        {
            bool isSucc = false;
            // ChangeEvn4Xp, AddReg4Dwg, DisableFips4GetMd5 and WriteInstallPath each swallow their
            // own exceptions. So only a failure in ChangeTo64BitExe, such as a File.Move error,
            // reaches this catch and makes the result false.
            try
            {
                ChangeEvn4Xp();
                AddReg4Dwg();
                ChangeTo64BitExe();
                //改变系统fips开启时，获取md5异常的问题
                DisableFips4GetMd5();
                WriteInstallPath("Tst", "泰识图");
                isSucc = true;
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            return isSucc;
        }
        #endregion

        #region public bool UnInstall()

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public override bool UnInstall()
        {
            bool isSucc = false;
            try
            {
                // DeleteInstallPath catches its own errors, so this returns true even when a
                // registry deletion fails.
                DeleteInstallPath("Tst");
                isSucc = true;
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            return isSucc;
        }

        #endregion

        #region public static void DisableFips4GetMd5()

        /// <summary>
        /// 
        /// </summary>
        public static void DisableFips4GetMd5()
        {
            try
            {
                RegistryKey connRegistry = Registry.LocalMachine;
                RegistryKey keyItem = connRegistry.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Lsa\FipsAlgorithmPolicy", RegistryKeyPermissionCheck.ReadWriteSubTree);
                
                if(keyItem != null)
                {
                    object objEnable = keyItem.GetValue("Enabled");
                    // A missing value, or anything other than 0, is rewritten as the DWORD 0. A
                    // value that is already 0 is left alone, so repeated runs write nothing.
                    if(objEnable == null || objEnable.ToString() != "0")
                    {
                        keyItem.SetValue("Enabled", 0);
                    }
                    
                    keyItem.Close();
                    keyItem.Dispose();
                }
                connRegistry.Close();
            }
            catch (Exception)
            {
            }            
        }

        #endregion

        #region private void ChangeTo64BitExe()
        /// <summary>
        /// 
        /// </summary>
        private void ChangeTo64BitExe()
        {
            // The swap happens only on 64-bit Windows. On 32-bit systems, or when DwgTstTool64.exe
            // is absent, DwgTstTool.exe is left as it is.
            if(Environment.Is64BitOperatingSystem == false)
            {
                return;
            }

            string appPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string sourceFileName = Path.Combine(appPath, "DwgTstTool64.exe");
            string destFileName = Path.Combine(appPath, "DwgTstTool.exe");
            

            if(File.Exists(sourceFileName) == false)
            {
                return;
            }

            if(File.Exists(destFileName))
            {
                // The old exe is kept under a name stamped with the date and the 24-hour time.
                File.Move(destFileName, destFileName + DateTime.Now.ToString("yyyyMMddHHmmss"));
            }

            // After this move the 64-bit copy no longer exists, so a later run finds no source and
            // returns early.
            File.Move(sourceFileName, destFileName);
        }
        #endregion
    }
}
