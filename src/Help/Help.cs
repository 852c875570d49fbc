using Autodesk.Revit.UI;
using System;
using System.Net;
using ZallaNix.Utilities;

namespace ZallaNix
{
    public class cmd_Z_01_Help_Help : DMCommand
    {
        public const string name = "Help";

        protected override Result Run(UIApplication uiApp) { DMUtil.Browse(Main.sDocBase); return Result.Succeeded; }
    }

    public class cmd_Z_02_Help_RemoteSupport : DMCommand
    {
        public const string name = "Remote Support";

        protected override Result Run(UIApplication uiApp) { DMUtil.Browse("https://www.dorlera.example/remote-support/"); return Result.Succeeded; }
    }

    public class cmd_Z_03_Help_EmailSupport : DMCommand
    {
        public const string name = "Email Support";

        protected override Result Run(UIApplication uiApp)
        {
            DMUtil.Browse("mailto:support@dorlera.example?subject=AeroBIM%20Support&body=" + Uri.EscapeDataString($"{Version.Name}, {Version.Build}\n\n"));
            return Result.Succeeded;
        }
    }

    public class cmd_Z_04_Help_SendProject : DMCommand
    {
        public const string name = "Send Project";

        protected override Result Run(UIApplication uiApp) { DMUtil.Browse("https://www.dorlera.example/send-project/"); return Result.Succeeded; }
    }

    public class LicenseKey
    {
        public string Key { get; set; }
    }

    public class cmd_Z_05_Help_UL : DMCommand
    {
        public const string name = "Update License";

        protected override Result Run(UIApplication uiApp)
        {
            var key = new LicenseKey();
            if (!DMUtil.Edit(key, name))
            {
                return Result.Cancelled;
            }
            if (string.IsNullOrWhiteSpace(key.Key))
            {
                DMUtil.MessageBoxWarning("No license key was entered.");
                return Result.Cancelled;
            }
            if (!License.Ask("activate", key.Key.Trim(), out string sWhy))
            {
                DMUtil.MessageBoxWarning("The license could not be activated: " + sWhy);
                return Result.Failed;
            }
            DMUtil.RegPut("sLicenseKey", key.Key.Trim());
            DMUtil.MessageBox("Your AeroBIM license is activated.");
            return Result.Succeeded;
        }
    }

    public class cmd_Z_06_Help_CheckInLicense : DMCommand
    {
        public const string name = "Check In License";

        protected override Result Run(UIApplication uiApp)
        {
            string sFloating = DMUtil.RegGetStr("sFloatingLicense");
            if (sFloating == "")
            {
                DMUtil.MessageBox("No floating license is checked out on this computer.");
                return Result.Cancelled;
            }
            if (!License.Ask("checkin", sFloating, out string sWhy))
            {
                DMUtil.MessageBoxWarning("The floating license could not be checked in: " + sWhy);
                return Result.Failed;
            }
            DMUtil.RegPut("sFloatingLicense", "");
            DMUtil.MessageBox("The floating license is checked in.");
            return Result.Succeeded;
        }
    }

    public class cmd_Z_07_Help_CheckForUpdates : DMCommand
    {
        public const string name = "Check for Updates";

        protected override Result Run(UIApplication uiApp) { Version.Check(true, uiApp.Application); return Result.Succeeded; }
    }

    public class cmd_Z_09_Help_About : DMCommand
    {
        public const string name = "About";

        protected override Result Run(UIApplication uiApp)
        {
            DMUtil.MessageBox($"{Version.Name}\n{Version.Build}\nRelease Date: {Main.releaseDate:yyyy-MM-dd}\nRevit Version: {uiApp.Application.VersionNumber}\nLicense: {License.State}");
            return Result.Succeeded;
        }
    }

    /// <summary>
    /// Asks the license server; only its "yes" counts, and any other answer, or none, is the reason it failed.
    /// </summary>
    public static class License
    {
        private const string sServer = "https://license.dorlera.example/aerobim/";

        public static string State => DMUtil.RegGetStr("sLicenseKey") == "" ? "Not activated" : "Activated" + (DMUtil.RegGetStr("sFloatingLicense") == "" ? "" : ", floating license checked out");

        public static bool Ask(string sWhat, string sKey, out string sWhy)
        {
            try
            {
                string sAnswer = new WebClient().UploadString(sServer + sWhat, sKey).Trim();
                sWhy = "the license server answered " + sAnswer;
                return sAnswer == "yes";
            }
            catch (WebException ex)
            {
                sWhy = "the license server could not be reached (" + ex.Message + ").";
                return false;
            }
        }
    }
}
