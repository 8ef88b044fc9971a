/*
 * Picks which RepairInstall subclass to build. The constructor fixes the repair type to "tst", so
 * each CreateRepair call hands back a new RepairImageGallery. Disposal does no work beyond
 * suppressing finalization.
 */
using System;

namespace Velnera.Utils
{
    /// <summary>
    /// 
    /// </summary>
    public class RepairFactory : IDisposable
    {
        #region 构造

        /// <summary>
        /// Set once by the constructor through GetRepairType. CreateRepair compares it against
        /// "tst".
        /// </summary>
        private string _repairType = "";


        public RepairFactory()
        {
            GetRepairType();
        }
        /// <summary>
        /// 
        /// </summary>
        private void GetRepairType()
        {
            _repairType = "tst";
        }

        #endregion

        #region public RepairInstall CreateRepair()

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public RepairInstall CreateRepair()
        {
            RepairInstall repair = null;

            if (_repairType == "tst")
            {
                repair = new RepairImageGallery();
            }
            // Any type other than "tst" leaves the result null.
            return repair;
        }

        #endregion

        #region IDisposable 成员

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
    }
}
