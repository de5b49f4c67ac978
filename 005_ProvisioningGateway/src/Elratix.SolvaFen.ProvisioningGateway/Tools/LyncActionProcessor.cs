/*
 * Binds the base action processor to the web application's App_Data/scripts folder. Instances pass
 * that folder to the base constructor, and UpdateLyncUtilModules passes the same folder to the
 * base class's update routine. The path is built from the app domain path once, when the class is
 * first used.
 */
using System.IO;
using System.Resources;
using Elratix.Lync.Common;
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.Interfaces.ResponseGroups;

namespace Elratix.SolvaFen.ProvisioningGateway.Tools
{
    public class LyncActionProcessor : ActionProcessor
    {
        private static readonly string LyncUtilsModuleDirectory =
            Path.Combine(
                System.Web.HttpRuntime.AppDomainAppPath,
                @"App_Data/scripts/");

        public LyncActionProcessor(IBaseGlobalSettings global)
            : base(global, LyncUtilsModuleDirectory) { }

        public static void UpdateLyncUtilModules()
        {
            UpdateLyncUtilModules(LyncUtilsModuleDirectory);
        }
    }
}
