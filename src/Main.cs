/*
 * Registers the add-in with Revit. On startup it builds one ribbon tab holding two copies of every
 * panel, one for the light theme and one for the dark theme. When the theme changes or a view is
 * activated, it asks DMRibbon to show the copy that matches the current theme and whether a family
 * document is active. Each button names its command only as a string in a separate loader
 * assembly. Startup also registers connector and sizing-table watchers, an external event handler
 * and an MCP endpoint, which shutdown stops before flushing analytics. Version compares the build
 * with a downloaded version file, and DMP holds shared-parameter identifiers.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System.IO;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Media.Imaging;
using ZallaNix.PipeSizing;
using ZallaNix.Utilities;


namespace ZallaNix
{
    [Transaction(TransactionMode.Manual)]
    public class Main : IExternalApplication
    {
        public static DateTime releaseDate = new DateTime(2026, 11, 30);

        /// <summary>
        /// Holds the named mutex created at startup. Because the reference lives in a static field,
        /// the handle stays open for as long as the add-in is loaded.
        /// </summary>
        private static System.Threading.Mutex installerMutex = null;

        // To aid with command execution failures, track whether we have completed startup.
        public static bool bStartupComplete = false;

        // The links on this page are in the same order as they appear in the ribbon panels.
        // Do not change one without changing the other.
        // Follow the same structure used to fix link on each panel's header.

        private static string sTabName = "AeroBIM";
        /// <summary>
        /// The help base stays public and has no trailing slash. The private sUrlBase below derives
        /// from it.
        /// </summary>
        public static string sDocBase = "https://www.dorlera.example/help/aerobim/command-reference";
        /// <summary>
        /// Adds the trailing slash so each button's help path can be appended directly. For
        /// example, "design/pipe-sizing/calculate" becomes sDocBase +
        /// "/design/pipe-sizing/calculate".
        /// </summary>
        private static string sUrlBase = $"{sDocBase}/";

        /// <summary>
        /// Runs the startup steps in a fixed order: the mutex, analytics, the COM cleanup hook, the
        /// ribbon, the event handlers, the watchers, then the external event handler and the MCP
        /// server. The event handlers call UpdateRibbonVisibility, which assumes the panels already
        /// exist, so the ribbon must be built before they are attached.
        /// </summary>
        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                // Passing true asks for initial ownership of the named mutex.
                installerMutex = new System.Threading.Mutex(true, "AeroBIM");

                // Analytics is initialised before the ribbon, so any startup failure handled below
                // happens after Init has run.
                DMAnalytics.Init(application.ControlledApplication);
                ComObjectCleanup.Install();

                CreateRibbon(application);

                application.ThemeChanged += application_ThemeChanged;
                application.ViewActivated += application_ViewActivated;

                // Track the project's connector loads as connectors change; see
                // ConnectorLoadsTracker.
                ConnectorLoadsTracker.Register(application);
                // Pick up a sizing table that is drawn or removed by hand; see
                // SizingTableDrawingsWatcher.
                SizingTableDrawingsWatcher.Register(application);

                // We are starting up without exception!
                bStartupComplete = true;

                // Start the singleton ExternalEventHandler
                DMExternalEventHandlerSingleton.Instance();

                // Start the MCP HTTP endpoint.
                try
                {
                    // The MCP start has its own try block. A failure there is reported but still
                    // falls through to Result.Succeeded, so the add-in keeps running without the
                    // endpoint.
                    MCP.McpServerHost.Start();
                }
                catch (Exception exMcp)
                {
                    DMCommand.HandleException("MCP server startup", application.ControlledApplication, exMcp);
                }
                // By this point bStartupComplete is already true, because it was set before the
                // event handler singleton and the MCP start ran.
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any exception before bStartupComplete is set leaves that flag false. The add-in
                // then reports Result.Failed to Revit.
                DMCommand.HandleException("Startup", application.ControlledApplication, ex);
                return Result.Failed;
            }
        }

        /// <summary>
        /// A theme switch changes which panel suffix should be visible, so it reruns the same
        /// visibility logic as view activation.
        /// </summary>
        private void application_ThemeChanged(object sender, ThemeChangedEventArgs e)
        {
            UpdateRibbonVisibility(sender);
        }

        private void application_ViewActivated(object sender, ViewActivatedEventArgs e)
        {
            // Only a successful activation changes the ribbon. A failed or cancelled activation
            // leaves the current panels as they are.
            if (e.Status != RevitAPIEventStatus.Succeeded)
            {
                return;
            }
            UpdateRibbonVisibility(sender);
        }

        /// <summary>
        /// Choose which tab and panels to show based on the current event.
        /// </summary>
        /// <param name="sender"></param>
        private void UpdateRibbonVisibility(object sender)
        {
            // Both handlers pass the event sender. If that sender is not a UIApplication, the
            // method returns and the ribbon is left unchanged.
            var uiApp = sender as UIApplication;
            if (uiApp == null)
            {
                return;
            }

            // With no document open, as on the start page, the ribbon shows as for a project.
            bool bFamilyDocument = uiApp.ActiveUIDocument?.Document.IsFamilyDocument == true;
            // The suffix chosen here must match the one appended to the panel names in
            // CreateRibbon ("-light" or "-dark"). That match lets ApplyVisibility pick the right
            // copy of each panel.
            string sSuffix = "-light";
            if (UIThemeManager.CurrentTheme == UITheme.Dark)
            {
                sSuffix = "-dark";
            }

            // The family flag is computed above and is false when no document is open, so the
            // start page gets the project layout.
            DMRibbon.ApplyVisibility(sTabName, sSuffix, bFamilyDocument);
        }

        /// <summary>
        /// Builds the data for a button but does not add it to a panel. The command class name is
        /// "DMLoader." plus sCommand, so "cmd_PipeSizing_1_Calculate" resolves to
        /// DMLoader.cmd_PipeSizing_1_Calculate. That class is loaded from
        /// Loader\AeroBIMLoader2025.dll, beside this assembly.
        /// </summary>
        private PushButtonData CreatePushButton(string sInternalName, string sLabel, string sCommand, string sTooltip, string sHelpUrl, bool bAvailable)
        {
            var buttonData = new PushButtonData(sInternalName, sLabel, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Loader\\AeroBIMLoader2025.dll", "DMLoader." + sCommand);

            // Put summary text (above the title) before the &#10; in the sTooltip
            buttonData.ToolTip = sTooltip;
            // The URL becomes the button's contextual help, which Revit opens when F1 is pressed
            // over the button.
            var btnHelp = new ContextualHelp(ContextualHelpType.Url, sHelpUrl);
            buttonData.SetContextualHelp(btnHelp);

            // When bAvailable is false, no availability class is set and Revit applies its default
            // availability rule for the command.
            if (bAvailable)
            {
                // Make the availability criteria basically nothing
                buttonData.AvailabilityClassName = "DMLoader.AlwaysAvailable";
            }

            return buttonData;
        }

        /// <summary>
        /// Loads the large and small icons from the Images folder of the install path. An empty
        /// name skips that icon. Each icon has its own try block, so a missing large image is
        /// logged and the small one is still attempted. Only file-not-found and directory-not-found
        /// errors are caught; any other error propagates to the caller.
        /// </summary>
        private void AddImages(RibbonButton button, string sLargeImage, string sSmallImage)
        {
            try
            {
                if (sLargeImage != "")
                {
                    button.LargeImage = new BitmapImage(new Uri(DMUtil.InstallFilePath(@"Images\" + sLargeImage)));
                }
            }
            catch (FileNotFoundException ex)
            {
                DMCommand.LogHandledException("AddImages FileNotFound", ex);
            }
            catch (DirectoryNotFoundException ex)
            {
                DMCommand.LogHandledException("AddImages DirectoryNotFound", ex);
            }

            try
            {
                if (sSmallImage != "")
                {
                    button.Image = new BitmapImage(new Uri(DMUtil.InstallFilePath(@"Images\" + sSmallImage)));
                }
            }
            catch (FileNotFoundException ex)
            {
                DMCommand.LogHandledException("AddImages FileNotFound", ex);
            }
            catch (DirectoryNotFoundException ex)
            {
                DMCommand.LogHandledException("AddImages DirectoryNotFound", ex);
            }
        }

        /// <summary>
        /// Adds an empty pulldown to the panel and gives it a tooltip, help and icons. Callers fill
        /// it afterwards with AddPushButton.
        /// </summary>
        private PulldownButton CreatePulldown(RibbonPanel panel, string sInternalNamePulldown, string sLabelPulldown, string sTooltipPulldown, string sHelpUrlPulldown, string sLargeImage, string sSmallImage)
        {
            var PulldownButtonData = new PulldownButtonData(sInternalNamePulldown, sLabelPulldown);
            PulldownButtonData.ToolTip = sTooltipPulldown;
            var btnPulldownHelp = new ContextualHelp(ContextualHelpType.Url, sHelpUrlPulldown);
            PulldownButtonData.SetContextualHelp(btnPulldownHelp);
            // AddItem returns a RibbonItem, so the cast is needed before images and sub-buttons
            // can be attached.
            var pullDownButton = panel.AddItem(PulldownButtonData) as PulldownButton;

            AddImages(pullDownButton, sLargeImage, sSmallImage);

            return pullDownButton;
        }

        /// <summary>
        /// Places a command as a stand-alone ribbon button with its multi-line ribbon label. When
        /// pulldown is not null, it also places a copy inside that pulldown. Only the ribbon button
        /// is returned.
        /// </summary>
        private PushButton CreateButtons(RibbonPanel panel, PulldownButton pulldown, string sName, string sRibbonLabel, string sCommand, string sTooltip, string sHelpUrl, string sLargeImage, string sSmallImage)
        {
            var PushButtonData = CreatePushButton(sName, sRibbonLabel, sCommand, sTooltip, sHelpUrl, false);
            var button = panel.AddItem(PushButtonData) as PushButton;
            AddImages(button, sLargeImage, sSmallImage);

            if (pulldown != null)
            {
                // The pulldown copy is labelled with sName rather than the ribbon label. For
                // example, the label "Element\nEdit" is not reused for the menu entry.
                PushButtonData = CreatePushButton(sName, sName, sCommand, sTooltip, sHelpUrl, false);
                var pushButton = pulldown.AddPushButton(PushButtonData);
                AddImages(pushButton, sLargeImage, sSmallImage);
            }

            return button;
        }

        /// <summary>
        /// Adds a command to a themed pulldown and, when general is given, a copy to the general
        /// pulldown as well. This keeps the general menu holding the same commands as the tab.
        /// </summary>
        private void CreatePulldownButtons(PulldownButton pulldown, PulldownButton general, string sName, string sCommand, string sTooltip, string sHelpUrl)
        {
            pulldown.AddPushButton(CreatePushButton(sName, sName, sCommand, sTooltip, sHelpUrl, false));

            if (general != null)
            {
                general.AddPushButton(CreatePushButton(sName, sName, sCommand, sTooltip, sHelpUrl, false));
            }
        }

        /// <summary>
        /// Builds the tab once, then builds the full set of panels twice. Panel names carry
        /// "-light" or "-dark", which is what UpdateRibbonVisibility later selects on. Each panel's
        /// visible Title is the same for both themes.
        /// </summary>
        private void CreateRibbon(UIControlledApplication application)
        {
            DMRibbon.CreateTab(application, sTabName);

            // The light theme comes first. Its image suffix is reset to empty later in each pass.
            var darkModes = new List<bool>
            {
                false,   // Light theme uses only the base name
                true     // Dark theme appends -dark, thereafter
            };

            // Each pass creates distinct panels, because the suffix is part of every panel name.
            // Both passes add the same buttons.
            foreach (bool darkMode in darkModes)
            {
                string sSuffix = "-light";
                if (darkMode == true)
                {
                    sSuffix = "-dark";
                }

                // For spacing
                var panelPulldown = DMRibbon.CreatePanel(application, sTabName, "Pulldown" + sSuffix);

                // For our icons
                var panelProject = DMRibbon.CreatePanel(application, sTabName, "Project" + sSuffix);
                var panelPipeSizing = DMRibbon.CreatePanel(application, sTabName, "Pipe Sizing" + sSuffix);
                var panelFamily = DMRibbon.CreatePanel(application, sTabName, "Family" + sSuffix);
                var panelAI = DMRibbon.CreatePanel(application, sTabName, "AI" + sSuffix);
                var panelCustomization = DMRibbon.CreatePanel(application, sTabName, "Customization" + sSuffix);
                var panelHelp = DMRibbon.CreatePanel(application, sTabName, "Help" + sSuffix);

                panelPulldown.Title = "Pulldown";
                panelProject.Title = "Project";
                panelPipeSizing.Title = "Pipe Sizing";
                panelFamily.Title = "Family";
                panelAI.Title = "AI";
                panelCustomization.Title = "Customization";
                panelHelp.Title = "Help";

                // The base name (light theme) uses no suffix for image lookup.
                if (sSuffix == "-light")
                {
                    // Image files for the light theme carry no suffix. For example, the light pass
                    // loads dmert-aero-a-32.png, while the dark pass loads
                    // dmert-aero-a-32-dark.png.
                    sSuffix = "";
                }

                // The pulldown panel is created first, so the general pulldown sits at the left of
                // the tab. The project and pipe-sizing buttons are also mirrored into that
                // pulldown.
                CreatePipeSizingButtons(panelPulldown, panelProject, panelPipeSizing, sSuffix);
                CreateFamilyButtons(panelFamily, sSuffix);
                CreateAIButton(panelAI, sSuffix);
                CreateCustomizationPulldown(panelCustomization, sSuffix);
                CreateHelpPulldown(panelHelp, sSuffix);
            }
        }

        /// <summary>
        /// Builds the single family-edit button. Unlike CreateButtons, it is not mirrored into the
        /// general pulldown. The button is passed through DMRibbon.MarkFamily before its images are
        /// set.
        /// </summary>
        private void CreateFamilyButtons(RibbonPanel panelFamily, string suffix)
        {
            // When the result is null, the method returns before setting any images.
            var familyEdit = DMRibbon.MarkFamily(panelFamily.AddItem(CreatePushButton(cmd_Family_1_FamilyEdit.name, cmd_Family_1_FamilyEdit.name, "cmd_Family_1_FamilyEdit", "Edits the fixture units and flow on the family's pipe connectors, per type.", sUrlBase + "design/family/family-edit", false)) as PushButton);
            if (familyEdit == null)
            {
                return;
            }

            try
            {
                // Sets the icons directly instead of calling AddImages. The filter on the catch
                // limits the handled errors to missing files or folders, matching AddImages.
                familyEdit.LargeImage = new BitmapImage(new Uri(DMUtil.InstallFilePath(@"Images\dmert-aero-f-32" + suffix + ".png")));
                familyEdit.Image = new BitmapImage(new Uri(DMUtil.InstallFilePath(@"Images\dmert-aero-f-16" + suffix + ".png")));
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException)
            {
                DMCommand.LogHandledException("CreateFamilyButtons images", ex);
            }
        }

        /// <summary>
        /// Fills the general pulldown and the project and pipe-sizing panels. Every command placed
        /// here through CreateButtons or CreatePulldownButtons also appears in the general
        /// pulldown.
        /// </summary>
        private void CreatePipeSizingButtons(RibbonPanel panelPulldown, RibbonPanel panelProject, RibbonPanel panelPipeSizing, string suffix)
        {
            // Adds the AeroBIM pulldown that duplicates the AeroBIM tab so they can be accessed from the
            // Quick Access Toolbar (which won't store tabs).
            var pulldown = CreatePulldown(panelPulldown, "AeroBIM", "AeroBIM", "Provides the commands on the AeroBIM tab in a single menu.\n\nIntended for use on the Quick Access Toolbar.", $"{sUrlBase}design/design-pulldown", $"dmert-aero-a-32{suffix}.png", $"dmert-aero-a-16{suffix}.png");

            // Element Edit and Family Edit go on the project panel. Each receives a pulldown copy
            // as well.
            CreateButtons(panelProject, pulldown, cmd_PipeSizing_2_ElementEdit.name, "Element\nEdit", "cmd_PipeSizing_2_ElementEdit", "Edits the selected pipes or fixtures: the sizing table and size lock of pipes, or the fixture units and flow of fixtures.", $"{sUrlBase}design/pipe-sizing/element-edit", $"dmert-aero-e-32{suffix}.png", $"dmert-aero-e-16{suffix}.png");
            CreateButtons(panelProject, pulldown, cmd_PipeSizing_3_FamilyEdit.name, "Family\nEdit", "cmd_PipeSizing_3_FamilyEdit", "Edits the fixture units and flow on the pipe connectors of a placed fixture's family, and loads it back into the project.", $"{sUrlBase}design/pipe-sizing/edit-family", $"dmert-aero-f-32{suffix}.png", $"dmert-aero-f-16{suffix}.png");

            // Settings is added before Calculate, so it appears first on the pipe-sizing panel and
            // in the general pulldown.
            CreateButtons(panelPipeSizing, pulldown, cmd_PipeSizing_6_Settings.name, "Settings", "cmd_PipeSizing_6_Settings", "Edits the sizing tables, load categories and demand curves of each piping system type.", $"{sUrlBase}design/pipe-sizing/settings", $"dmert-blue-s-32{suffix}.png", $"dmert-blue-s-16{suffix}.png");
            CreateButtons(panelPipeSizing, pulldown, cmd_PipeSizing_1_Calculate.name, "Calculate", "cmd_PipeSizing_1_Calculate", "Adds up the load on every pipe of a run and sizes each one from its sizing table.", $"{sUrlBase}design/pipe-sizing/calculate", $"dmert-blue-c-32{suffix}.png", $"dmert-blue-c-16{suffix}.png");

            // The sizing-table pulldown is a nested menu on the pipe-sizing panel. Its two
            // commands are added below.
            var sizingTable = CreatePulldown(panelPipeSizing, "Sizing Table", "Sizing\nTable", "Places a sizing table in a view, and changes how a placed one looks.", $"{sUrlBase}design/pipe-sizing/sizing-table", $"dmert-blue-t-32{suffix}.png", $"dmert-blue-t-16{suffix}.png");
            // Passing the general pulldown adds each sizing-table command there too, as a flat
            // entry rather than a nested menu.
            CreatePulldownButtons(sizingTable, pulldown, cmd_PipeSizing_4_PlaceSizingTable.name, "cmd_PipeSizing_4_PlaceSizingTable", "Places a sizing table in the active view.", $"{sUrlBase}design/pipe-sizing/place-sizing-table");
            CreatePulldownButtons(sizingTable, pulldown, cmd_PipeSizing_5_FormatSizingTable.name, "cmd_PipeSizing_5_FormatSizingTable", "Changes the title, column headings and widths of a placed sizing table. Every placed copy of the table is redrawn.", $"{sUrlBase}design/pipe-sizing/format-sizing-table");
        }

        private void CreateCustomizationPulldown(RibbonPanel panelCustomization, string suffix)
        {
            // The customization commands exist only in this pulldown; nothing copies them into the
            // general pulldown.
            var pull_ribbon = CreatePulldown(panelCustomization, "Customization", "Customization", "Commands for customizing the settings used by AeroBIM.", $"{sUrlBase}design/customization/", $"dmert-grey-c-32{suffix}.png", $"dmert-grey-c-16{suffix}.png");

            pull_ribbon.AddPushButton(CreatePushButton(cmd_Customization_2_ProjectOptions.name, cmd_Customization_2_ProjectOptions.name, "cmd_Customization_2_ProjectOptions", "Sets options for the current project: how pipe sizing tables are drawn.", $"{sUrlBase}design/customization/project-options", false));
            // The separator keeps the project options entry apart from the export and import pair
            // below it.
            pull_ribbon.AddSeparator();

            pull_ribbon.AddPushButton(CreatePushButton(cmd_Customization_4_Export.name, cmd_Customization_4_Export.name, "cmd_Customization_4_Export", "Saves customization settings for the project as an ABIMC file.", $"{sUrlBase}design/customization/export-customization", false));
            pull_ribbon.AddPushButton(CreatePushButton(cmd_Customization_5_Import.name, cmd_Customization_5_Import.name, "cmd_Customization_5_Import", "Loads customization settings from an ABIMC file created with the Export command.", $"{sUrlBase}design/customization/import-customization", false));
        }

        private void CreateAIButton(RibbonPanel panelAI, string suffix)
        {
            // This is the only button outside the Help menu created with bAvailable true, so it
            // gets the always-available class.
            var configureAgentButton = panelAI.AddItem(CreatePushButton(cmd_AI_ConfigureAgent.name, "Configure\nAI Agent", "cmd_AI_ConfigureAgent", "Sets up Claude Desktop, Claude Code, or Codex to work with AeroBIM.", $"{sUrlBase}ai/configure-ai", true)) as PushButton;
            // The AI icons follow the same suffix rule as the other panels, with empty for light
            // and "-dark" for dark.
            AddImages(configureAgentButton, "dmert-purple-ai-32" + suffix + ".png", "dmert-purple-ai-16" + suffix + ".png");
        }

        private void CreateHelpPulldown(RibbonPanel panelHelp, string suffix)
        {
            // IMPORTANT: Do not change label of Help without also updating Help::GetLabel* functions for any dependent ribbon tabs.
            var pull_ribbon = DMRibbon.MarkHelp(CreatePulldown(panelHelp, "Help", "Help", "Commands for obtaining help and managing your AeroBIM installation.", $"{sUrlBase}help-ribbon/", $"dmert-grey-h-32{suffix}.png", $"dmert-grey-h-16{suffix}.png"));

            // Every Help entry passes bAvailable true, so each one is given the always-available
            // class.
            pull_ribbon.AddPushButton(CreatePushButton(cmd_Z_01_Help_Help.name, cmd_Z_01_Help_Help.name, "cmd_Z_01_Help_Help", "Opens the AeroBIM command reference in a web browser.", $"{sUrlBase}help-ribbon/help", true));
            pull_ribbon.AddPushButton(CreatePushButton(cmd_Z_02_Help_RemoteSupport.name, cmd_Z_02_Help_RemoteSupport.name, "cmd_Z_02_Help_RemoteSupport", "Opens a TeamViewer instance that allows DorleRa support to remotely access your machine.", $"{sUrlBase}help-ribbon/remote-support", true));
            pull_ribbon.AddPushButton(CreatePushButton(cmd_Z_03_Help_EmailSupport.name, cmd_Z_03_Help_EmailSupport.name, "cmd_Z_03_Help_EmailSupport", "Drafts an email addressed to support@dorlera.example.", $"{sUrlBase}help-ribbon/send-email-to-support", true));
            pull_ribbon.AddPushButton(CreatePushButton(cmd_Z_04_Help_SendProject.name, cmd_Z_04_Help_SendProject.name, "cmd_Z_04_Help_SendProject", "Opens a webpage you can use to send project files to DorleRa support.", $"{sUrlBase}help-ribbon/send-project", true));
            // The separators split the menu into four groups: support entries, license entries,
            // the update check, and About.
            pull_ribbon.AddSeparator();

            pull_ribbon.AddPushButton(CreatePushButton(cmd_Z_05_Help_UL.name, cmd_Z_05_Help_UL.name, "cmd_Z_05_Help_UL", "Activates or updates your AeroBIM license.", $"{sUrlBase}help-ribbon/update-license", true));
            pull_ribbon.AddPushButton(CreatePushButton(cmd_Z_06_Help_CheckInLicense.name, cmd_Z_06_Help_CheckInLicense.name, "cmd_Z_06_Help_CheckInLicense", "Checks in your floating license immediately so another user can check it out.", $"{sUrlBase}help-ribbon/check-in-floating-license", true));
            pull_ribbon.AddSeparator();

            pull_ribbon.AddPushButton(CreatePushButton(cmd_Z_07_Help_CheckForUpdates.name, cmd_Z_07_Help_CheckForUpdates.name, "cmd_Z_07_Help_CheckForUpdates", "Checks for a newer version of AeroBIM.", $"{sUrlBase}help-ribbon/check-for-updates", true));
            pull_ribbon.AddSeparator();

            pull_ribbon.AddPushButton(CreatePushButton(cmd_Z_09_Help_About.name, cmd_Z_09_Help_About.name, "cmd_Z_09_Help_About", "Displays version and license information for AeroBIM.", $"{sUrlBase}help-ribbon/about", true));
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            try
            {
                MCP.McpServerHost.Stop();
            }
            catch
            {
                // Best-effort; don't fail Revit shutdown if the listener
                // has already torn down or never started.
            }
            // The catch above swallows any stop error, so analytics is flushed on every shutdown
            // that reaches this point.
            DMAnalytics.Flush();
            return Result.Succeeded;
        }
    }

    /// <summary>
    /// Holds the build number and display strings, and runs the update check against a downloaded
    /// version file. That file's first line is the build number and its third line is the version
    /// caption.
    /// </summary>
    public class Version
    {
        // Separated to support self-checking in the Version class.
        private static int iCurrentVersion = 33716;
        /// <summary>
        /// Records that a check already ran this session. Only a silent check (bDisplayError false)
        /// is skipped once this is true.
        /// </summary>
        private static bool bChecked = false;

        // Only check once per session unless bDisplayError is true.
        public static void Check(bool bDisplayError, Application app)
        {
            if (bChecked == true && bDisplayError == false)
            {
                return;
            }

            bChecked = true;

            // An empty path is treated as a failed download. Only an explicit check shows a
            // warning; an automatic check returns silently.
            string sSourcePath = DownloadVersionFile();
            if (sSourcePath == "")
            {
                if (bDisplayError == true)
                {
                    DMUtil.MessageBoxWarning("Could not check for updates. The update server could not be reached.\n\nCheck your internet connection and try again.");
                }

                return;
            }

            StreamReader sr = File.OpenText(sSourcePath);
            string sVersion = sr.ReadLine();

            // The first line is parsed by DMUtil.atoi and compared numerically. For example,
            // "33800" is greater than 33716 and leads to the update branch, while "33716" falls to
            // the else branch.
            if (DMUtil.atoi(sVersion) > iCurrentVersion)
            {
                // Two stored values gate the automatic prompt. iNextUpdateCheckDate holds a tick
                // count from the reminder choices, and sBuildToIgnore holds the build from "Don't
                // remind me again".
                long iNext = DMUtil.RegGetLong("iNextUpdateCheckDate");
                string sBuild = DMUtil.RegGetStr("sBuildToIgnore");
                // An explicit check always shows the dialog. An automatic check shows it only when
                // the stored tick count is earlier than today's UTC ticks and the offered build is
                // not the ignored one.
                if (bDisplayError == true || (iNext < DateTime.Today.ToUniversalTime().Ticks && sBuild != sVersion))
                {
                    // The second line of the version file is read and discarded, so the caption
                    // comes from the third line.
                    sr.ReadLine();
                    string sCaption = sr.ReadLine();

                    TaskDialog td = new TaskDialog("AeroBIM");
                    td.TitleAutoPrefix = false;
                    td.MainInstruction = "A newer version of AeroBIM is available.";
                    // NameOnly strips the nine-character "Version: " prefix. For example,
                    // "Version: 1.1 Beta 1" becomes "1.1 Beta 1".
                    td.MainContent = $"Current Version: {Version.NameOnly} (Build {iCurrentVersion})\n\nNew Version: {sCaption} (Build {sVersion})";
                    td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Visit the update page on our website");
                    td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Remind me tomorrow");
                    td.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Remind me in a week");
                    td.AddCommandLink(TaskDialogCommandLinkId.CommandLink4, "Don't remind me again");
                    td.CommonButtons = TaskDialogCommonButtons.Close;
                    td.DefaultButton = TaskDialogResult.Close;
                    // Closing the dialog matches none of the branches below, so nothing is stored
                    // and the next automatic check may prompt again.
                    TaskDialogResult tdr = td.Show();
                    if (tdr == TaskDialogResult.CommandLink1)
                    {
                        // Opening the update page stores nothing either, so the prompt can return
                        // on the next automatic check.
                        DMUtil.Browse(@"https://www.dorlera.example/help/aerobim/installation/update-beta/");
                    }
                    else if (tdr == TaskDialogResult.CommandLink2)
                    {
                        // Stores tomorrow's date as UTC ticks. The automatic prompt stays hidden
                        // until that stored value is earlier than today's ticks.
                        DMUtil.RegPut("iNextUpdateCheckDate", DateTime.Today.AddDays(1).ToUniversalTime().Ticks);
                    }
                    else if (tdr == TaskDialogResult.CommandLink3)
                    {
                        // Works like the previous choice, but with a seven-day delay.
                        DMUtil.RegPut("iNextUpdateCheckDate", DateTime.Today.AddDays(7).ToUniversalTime().Ticks);
                    }
                    else if (tdr == TaskDialogResult.CommandLink4)
                    {
                        // Postpones by a day and also records this build. From then on, the
                        // automatic check stays silent for this build and only prompts again for a
                        // different one.
                        DMUtil.RegPut("iNextUpdateCheckDate", DateTime.Today.AddDays(1).ToUniversalTime().Ticks);
                        DMUtil.RegPut("sBuildToIgnore", sVersion);
                    }
                }
            }
            else
            {
                // An explicit check reports the current name, build, Revit version and the build
                // found on the server. For example, this runs when the server build equals 33716
                // or is lower.
                if (bDisplayError == true)
                {
                    DMUtil.MessageBox("You are running the latest version of AeroBIM.\n\n" + Version.Name + "\n" + Version.Build + "\nRevit Version: " + app.VersionNumber + "\n\nWebsite Build: " + sVersion);
                }
            }
            // The reader is closed only on this path. An exception above would skip this call.
            sr.Close();
        }

        private static string DownloadVersionFile()
        {
            // The method returns the local path of the downloaded file; Check treats an empty
            // string as failure.
            return DMUtil.DownloadFile("https://files.dorlera.example/aerobim-beta.txt", "");
        }

        public static string Name
        {
            get { return "Version: 1.1 Beta 1"; }
        }

        public static string NameOnly
        {
            // Index 9 is the length of "Version: ". Changing the prefix in Name would require
            // changing this offset as well.
            get { return Version.Name.Substring(9); }
        }

        public static string Build
        {
            // Keep the number here equal to iCurrentVersion, which the update dialog shows.
            get { return "Build: 33716"; }
        }
    }

    /// <summary>
    /// Holds the shared parameter file name and the GUIDs that identify the shared parameters.
    /// Revit identifies a shared parameter by its GUID, so changing a value here would refer to a
    /// different parameter.
    /// </summary>
    class DMP
    {
        /// <summary>
        /// The file name is a constant, so it can be used where a compile-time value is required.
        /// </summary>
        public const string SharedParametersFilename = "AeroBIM Shared Parameters.txt";

        public static Guid ABIM_Flow = new Guid("A606454E-0327-4B8B-8AC7-B0C066592AE8");
        public static Guid ABIM_FlowLabel = new Guid("62FDE1C3-0490-4F70-9D4A-92D81C4596B1");
        public static Guid ABIM_FlowStep1Label = new Guid("F917234E-4CAB-4B96-8D7E-127F3173131C");
        public static Guid ABIM_FlowStep2Label = new Guid("415D15B9-6892-43D2-A135-DD3A65952F86");
    }
}
