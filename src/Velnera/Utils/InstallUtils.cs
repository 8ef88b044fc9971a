/*
 * Static entry points that build a RepairFactory, take its repair object and run one operation on
 * it. Both objects are disposed before the method returns.
 */
namespace Velnera.Utils
{
    /// <summary>
    /// 
    /// </summary>
    public static class InstallUtils
    {
        /// <summary>
        /// Returns whatever the repair object's Install reports; the nested using blocks dispose
        /// the repair before the factory.
        /// </summary>
        public static bool Install()
        {
            bool isSucc = false;

            using (RepairFactory repFact = new RepairFactory())
            {
                using (RepairInstall rep = repFact.CreateRepair())
                {
                    isSucc = rep.Install();
                }
            }

            return isSucc;
        }

        public static bool UnInstall()
        {
            bool isSucc = false;

            using (RepairFactory repFact = new RepairFactory())
            {
                using (RepairInstall rep = repFact.CreateRepair())
                {
                    isSucc = rep.UnInstall();
                }
            }

            return isSucc;
        }
    }
}
