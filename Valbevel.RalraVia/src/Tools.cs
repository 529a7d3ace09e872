/*
 * Builds the plugin's Revit ribbon. BuildUI creates one tab and a fixed set of panels. It then
 * reflects over every IExternalCommand type in the given assembly, groups them by resource panel
 * name and orders each group by button position. Each command is placed either by explicit rules
 * (warning pulldowns, help pulldown, plain buttons) or packed into stacked or split buttons. All
 * captions, images and layout hints come from the command's own resources, falling back to a
 * default resource type. Created buttons and panels are stored in static members of
 * ExternalApplication and NormsManager for later state changes.
 */
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.Utils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Valbevel.RalraVia
{
    internal static class Tools
    {
        /// <summary>
        /// Panel captions; GetOrCreatePanel compares newly created panels against the warning, mode
        /// and view-mode names to decide which panel references to publish to other classes.
        /// </summary>
        const string _warningPanelName = "Предупреждение";
        const string _modePanelName = "Режим";
        const string _viewModePanelName = "Смета5D";
        const string _schedulesPanelName = "Спецификации";
        const string _costsPanelName = "Сметные показатели";

        /// <summary>
        /// Tab names already created in this process, used as a set (key equals value) so that
        /// BuildUI and GetOrCreateRibbonPanel call CreateRibbonTab at most once per name.
        /// </summary>
        private static Dictionary<string, string> tabs_dict = new Dictionary<string, string>();
        public static string ModePanelName => _modePanelName;
        public static string ViewPanelName => _viewModePanelName;

        /// <summary>
        /// Создает UI для сборки
        /// </summary>
        /// <param name="uic_app"></param>
        /// <param name="default_resources_type"></param>
        public static void BuildUI(UIControlledApplication uic_app, Assembly asm, Type default_resources_type)
        {
            if (uic_app is null)
            {
                throw new ArgumentNullException(nameof(uic_app));
            }

            if (asm is null)
            {
                throw new ArgumentNullException(nameof(asm));
            }

            if (default_resources_type is null)
            {
                throw new ArgumentNullException(nameof(default_resources_type));
            }

            // All fixed panels go on the norms tab; if CreateRibbonTab throws, the exception is
            // ignored and the name is not recorded, so a later call tries to create the tab again.
            var tabName = ExternalApplication.NormsTabName;
            try
            {
                if (!tabs_dict.ContainsKey(tabName))
                {
                    uic_app.CreateRibbonTab(tabName);
                    tabs_dict.Add(tabName, tabName);
                }
            }
            catch { }

            // Panels are created in this sequence, which fixes their left-to-right order on the
            // tab; the mode and view-mode panels are also published by GetOrCreatePanel on first
            // creation.
            GetOrCreatePanel(_modePanelName, tabName, uic_app);

            GetOrCreatePanel(_viewModePanelName, tabName, uic_app);

            GetOrCreatePanel("Сметные нормы", tabName, uic_app);

            GetOrCreatePanel("Выбор элементов", tabName, uic_app);

            // The schedules and cost-indicator panels are created now so they hold their place on
            // the tab, but they start hidden.
            var panelSpecifications = GetOrCreatePanel(_schedulesPanelName, tabName, uic_app);
            panelSpecifications.Visible = false;

            var panelCosts = GetOrCreatePanel(_costsPanelName, tabName, uic_app);
            panelCosts.Visible = false;

            var serviceRibbonPanel = GetOrCreatePanel("Сервис", tabName, uic_app);

            // Read once for the whole build; in autonomous mode the two warning pulldowns receive
            // no items, and the norm-setting and norm-export buttons are disabled.
            bool autonomusMode = RegistryTools.IsAutonomusMode();

            // Both warning pulldowns use the SelectChangedWCommand image and are stored on
            // ExternalApplication; their items are added later in the loop, as the matching
            // commands are reached.
            var ribbonWarningPanel = GetOrCreatePanel(_warningPanelName, tabName, uic_app);
            var changeWarningButtonData = new PulldownButtonData("ChangeWarningPulldown", "Необходимо\nпереназначение норм");
            var bitmap = GetResourceImage(typeof(SelectChangedWCommand), default_resources_type, "_Button_image");
            changeWarningButtonData.LargeImage = bitmap;
            var pbChangeWarning = ribbonWarningPanel.AddItem(changeWarningButtonData) as PulldownButton;
            ExternalApplication.ChangeWarningPulldown = pbChangeWarning;
            var reexportButtonData = new PulldownButtonData("ReexportWarningPulldown", "Необходима\nповторная выгрузка");
            var reexportLargeImage = GetResourceImage(typeof(SelectChangedWCommand), default_resources_type, "_Button_image");
            reexportButtonData.LargeImage = reexportLargeImage;
            var pbReexportWarning = ribbonWarningPanel.AddItem(reexportButtonData) as PulldownButton;
            ExternalApplication.ReexportWarningPulldown = pbReexportWarning;

            // Created lazily on the first help-type command, so the help pulldown exists only if
            // at least one such command is found.
            PulldownButton pdbNormsHelp = null;

            string cmd_interface_name = typeof(IExternalCommand).FullName;
            // Groups are keyed by each command's _Ribbon_panel_name resource and visited in
            // ascending key order.
            foreach (var panel_group in asm.GetTypes().Where(n => n.GetInterface(cmd_interface_name) != null).GroupBy(c => GetResourceString(c, default_resources_type, "_Ribbon_panel_name"))
                .OrderBy(g => g.Key))
            {
                var panel_cmds = panel_group.ToList();
                // A missing or unparsable position becomes 0, so such commands sort first; OrderBy
                // is stable, so ties keep the order returned by GetTypes. Example: positions "2",
                // none and "1" sort as none (0), "1", "2".
                var pcs = panel_cmds.OrderBy(cmd => { int.TryParse(GetResourceString(cmd, default_resources_type, "_Button_position"), out int order); return order; })
                    .ToList();
                // Commands whose _auto_location is not true collect here, and are packed into
                // stacked or split buttons after the group's explicitly placed commands.
                List<Type> auto_loc_controls = new List<Type>();
                foreach (var cmd in pcs)
                {
                    bool val = false;
                    // bool.TryParse accepts true in any letter case; a missing or malformed value
                    // leaves val false and sends the command to the auto-placement list.
                    if ((bool.TryParse(GetResourceString(cmd, default_resources_type, "_auto_location"), out val)) && val)
                    {
                        // Change-warning commands become items of the change-warning pulldown only
                        // outside autonomous mode; in autonomous mode they get no button at all.
                        if (cmd.Equals(typeof(SelectChangedWCommand)) || cmd.Equals(typeof(ReportChandgedWCommand)))
                        {
                            if (!autonomusMode)
                            {
                                var button_data = CreateButtonData(cmd, default_resources_type);
                                pbChangeWarning.AddPushButton(button_data);
                            }
                        }
                        else if (cmd.Equals(typeof(NormsExportWCommand)) || cmd.Equals(typeof(ReportNormsExportWCommand)))
                        {
                            // Re-export commands go into the re-export pulldown; of these, only
                            // the NormsExportWCommand item is kept on ExternalApplication.
                            if (!autonomusMode)
                            {
                                var button_data = CreateButtonData(cmd, default_resources_type);
                                var push_button = pbReexportWarning.AddPushButton(button_data);
                                if (cmd.Equals(typeof(NormsExportWCommand)))
                                {
                                    ExternalApplication.NormsExportWButton = push_button;
                                }
                            }
                        }
                        else if (cmd.Equals(typeof(NormsHelpCommand)) || cmd.Equals(typeof(RecomendationsCommand)) || cmd.Equals(typeof(NormsAboutCommand)))
                        {
                            if (pdbNormsHelp == null)
                            {
                                var helpButtonData = new PulldownButtonData("HelpPulldown", "Справка");
                                var helpLargeImage = GetResourceImage(typeof(NormsHelpCommand), default_resources_type, "_Button_image");
                                helpButtonData.LargeImage = helpLargeImage;
                                pdbNormsHelp = serviceRibbonPanel.AddItem(helpButtonData) as PulldownButton;
                            }
                            var cmd_data = CreateButtonData(cmd, default_resources_type);
                            pdbNormsHelp.AddPushButton(cmd_data);
                        }
                        else
                        {
                            // Any other command becomes a plain button on the panel named by its
                            // own tab and panel resources, not necessarily on this tab. Several of
                            // these buttons are published to ExternalApplication.
                            var push_button = AddButton(uic_app, cmd, default_resources_type);
                            if (cmd.Equals(typeof(NormsPanelVisibilityCommand)))
                            {
                                ExternalApplication.NormsPanelButton = push_button;
                            }
                            if (cmd.Equals(typeof(ExitModeViewCommand)))
                            {
                                ExternalApplication.ExitViewModeButton = push_button;
                            }
                            if (cmd.Equals(typeof(NormsExportCommand)))
                            {
                                ExternalApplication.NormsExportButton = push_button;
                            }
                            if (cmd.Equals(typeof(ElementsExportCommand)))
                            {
                                ExternalApplication.ElementsExportButton = push_button;
                                // Both the alternative and the regular caption are stored next to
                                // the button reference.
                                ExternalApplication.ElementsExportButtonDbText = GetResourceString(cmd, default_resources_type, "_Button_caption_alternative");
                                ExternalApplication.ElementsExportButtonFileText = GetResourceString(cmd, default_resources_type, "_Button_caption");
                            }
                            if (cmd.Equals(typeof(ElementsImportCommand)))
                            {
                                ExternalApplication.ElementsImportButton = push_button;
                                ExternalApplication.ElementsImportButtonDbText = GetResourceString(cmd, default_resources_type, "_Button_caption_alternative");
                                ExternalApplication.ElementsImportButtonFileText = GetResourceString(cmd, default_resources_type, "_Button_caption");
                            }
                            // This check runs after publishing, so a disabled NormsExportCommand
                            // button is still stored in ExternalApplication.
                            if (autonomusMode && (cmd.Equals(typeof(NormsSetCommand)) || cmd.Equals(typeof(NormsExportCommand))))
                            {
                                push_button.Enabled = false;
                            }
                        }
                    }
                    else
                    {
                        auto_loc_controls.Add(cmd);
                    }
                }

                // Runs once per panel group, after that group's explicit buttons exist. The flag
                // is true only when settings are loaded and the interop type is Interop5dEMK; it
                // is false when XmlSettings.Settings is null.
                Settings setting = XmlSettings.Settings;
                ExternalApplication.UpdateButtonsCaptions(setting != null && setting.Interop5dType == Common5d.Infrastructure.Enums.NormsInteropType.Interop5dEMK);
 
                if (auto_loc_controls.Count > 0)
                {
                    // The panel comes from the first leftover command's resources; all commands in
                    // a group share that key, so this is the group's panel on the norms tab.
                    var panelName = GetResourceString(auto_loc_controls[0], default_resources_type, "_Ribbon_panel_name");
                    var ribbon_panel = GetOrCreatePanel(panelName, tabName, uic_app);
                    // More than three leftovers become one split button stacked with one push
                    // button. Example with five commands A to E: the split button holds A to D,
                    // and E is stacked next to it. With IsSynchronizedWithCurrentItem set, the
                    // split button's face shows the most recently used item.
                    if (auto_loc_controls.Count > 3)
                    {
                        var sbd = new SplitButtonData("SelectionExSplitButton", "Расширенный выбор");
                        var splitButtonItems = auto_loc_controls.Select(cmd => CreateButtonData(cmd, default_resources_type)).ToList();
                        var split_button = ribbon_panel.AddStackedItems(sbd, splitButtonItems.Last()).First() as SplitButton;
                        split_button.IsSynchronizedWithCurrentItem = true;
                        for (int i = 0; i < splitButtonItems.Count - 1; i++)
                        {
                            split_button.AddPushButton(splitButtonItems[i]);
                        }
                    }
                    else
                    {
                        // Up to three leftovers are chunked by index into groups of three, which
                        // yields a single chunk. One command becomes a plain button; two or three
                        // become a stacked column. Example: two commands have indices 0 and 1,
                        // fall into chunk 0, and go to AddStackedItems as a pair.
                        var list = auto_loc_controls.Select((x, i) => new { Index = i, Value = x }).GroupBy(x => x.Index / 3, v => v.Value).Select(x => x.ToList()).ToList();
                        foreach (var it in list)
                        {
                            if (it.Count == 1)
                            {
                                // A lone command goes through AddButton, so its panel is taken
                                // from its own tab resource, not from ribbon_panel.
                                AddButton(uic_app, it[0], default_resources_type);
                            }
                            else
                            {
                                var l = it.Select(cmd => CreateButtonData(cmd, default_resources_type)).ToList();
                                if (it.Count == 2)
                                {
                                    ribbon_panel.AddStackedItems(l[0], l[1]);
                                }
                                else if (auto_loc_controls.Count == 3)
                                {
                                    ribbon_panel.AddStackedItems(l[0], l[1], l[2]);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Добавляет кнопку cmd_type на панель, где она будет расположена после создания по определенному правилу.
        /// Панели создается на новой закладке, если панели с именем указанным в ресурсах не существует.
        /// Закладка создается, если не закладки с именем указанным в ресурсах не существует.
        /// </summary>
        /// <param name="uic_app"></param>
        /// <param name="cmd_type"></param>
        /// <param name="default_resources_type"></param>
        public static PushButton AddButton(UIControlledApplication uic_app, Type cmd_type, Type default_resources_type)
        {
            if (uic_app is null)
            {
                throw new ArgumentNullException(nameof(uic_app));
            }

            if (cmd_type is null)
            {
                throw new ArgumentNullException(nameof(cmd_type));
            }

            // A type that does not implement IExternalCommand is rejected before any tab or panel
            // is created.
            if (cmd_type.GetInterface(typeof(IExternalCommand).FullName) is null)
            {
                throw new ArgumentException(nameof(cmd_type));
            }

            if (default_resources_type is null)
            {
                throw new ArgumentNullException(nameof(default_resources_type));
            }

            // The tab and panel come from the command's resources and are created on demand; the
            // returned button lets callers keep a reference to it.
            var panel = GetOrCreateRibbonPanel(uic_app, cmd_type, default_resources_type);
            return AddButtonToPanel(cmd_type, default_resources_type, panel);
        }

        private static RibbonPanel GetOrCreateRibbonPanel(UIControlledApplication uic_app, Type cmd_type, Type default_resources_type)
        {
            // The tab name comes from _Ribbon_tab_name in the command's resources or the defaults.
            // As in BuildUI, a failed tab creation is ignored and the name stays unrecorded.
            var tabName = GetResourceString(cmd_type, default_resources_type, "_Ribbon_tab_name");
            try
            {
                if (!tabs_dict.ContainsKey(tabName))
                {
                    uic_app.CreateRibbonTab(tabName);
                    tabs_dict.Add(tabName, tabName);
                }
            }
            catch { }
            var panel_name = GetResourceString(cmd_type, default_resources_type, "_Ribbon_panel_name");
            // Panels are matched by exact, case-sensitive name, so two names that differ only in
            // letter case count as different panels.
            var ribbon_panel = uic_app.GetRibbonPanels(tabName).FirstOrDefault(n => n.Name.Equals(panel_name, StringComparison.InvariantCulture));
            if (ribbon_panel is null)
            {
                ribbon_panel = uic_app.CreateRibbonPanel(tabName, panel_name);
            }
            return ribbon_panel;
        }

        private static PushButtonData CreateButtonData(Type cmd_type, Type default_resources_type)
        {
            // The button always targets the assembly that contains Tools, so Revit can locate the
            // command class only if cmd_type is defined there.
            string path_to_assembly = System.Reflection.Assembly.GetExecutingAssembly().Location;

            // The short type name serves as the button's internal name; the caption, tooltip and
            // long description come from resources with the usual fallback.
            string ext_name = cmd_type.Name;
            string caption = GetResourceString(cmd_type, default_resources_type, "_Button_caption");
            string tooltip_text = GetResourceString(cmd_type, default_resources_type, "_Button_tooltip_text");
            string detailed_description = GetResourceString(cmd_type, default_resources_type, "_Button_long_description");
            PushButtonData cmd_data = new PushButtonData(ext_name, caption, path_to_assembly, cmd_type.FullName);
            // The availability class is applied only when the named type resolves and implements
            // IExternalCommandAvailability. A name that is not assembly-qualified resolves only
            // within this assembly or mscorlib.
            Type avalibility_type = Type.GetType(GetResourceString(cmd_type, default_resources_type, "_aviability_type"));
            if (avalibility_type != null && avalibility_type.GetInterface(typeof(IExternalCommandAvailability).FullName) != null)
            {
                cmd_data.AvailabilityClassName = avalibility_type.FullName;
            }
            cmd_data.ToolTip = tooltip_text;
            // A missing image leaves LargeImage or Image null, because GetResourceImage returns
            // null when neither resource set holds the bitmap.
            var bitmap_source = GetResourceImage(cmd_type, default_resources_type, "_Button_image");
            cmd_data.LargeImage = bitmap_source;
            var small_bitmap_source = GetResourceImage(cmd_type, default_resources_type, "_Button_image_small");
            cmd_data.Image = small_bitmap_source;
            cmd_data.LongDescription = detailed_description;

            // Contextual help is attached only when the registry yields a server path. The CHM
            // file is looked up in that path's directory. Example: a server path D\S.exe with help
            // file H.chm gives D\H.chm, and _Help_topic_Id selects the topic.
            string path_to_server = RegistryTools.GetServerPathFromRegistry();
            if (!string.IsNullOrEmpty(path_to_server))
            {
                string hlppath = Path.Combine(Path.GetDirectoryName(path_to_server), GetResourceString(cmd_type, default_resources_type, "_Help_file_name"));
                ContextualHelp ch = new ContextualHelp(ContextualHelpType.ChmFile, hlppath);
                ch.HelpTopicUrl = GetResourceString(cmd_type, default_resources_type, "_Help_topic_Id");
                cmd_data.SetContextualHelp(ch);
            }

            return cmd_data;
        }

        private static PushButton AddButtonToPanel(Type cmd_type, Type default_resources_type, RibbonPanel panel)
        {
            PushButtonData button_data = CreateButtonData(cmd_type, default_resources_type);
            return panel.AddItem(button_data) as PushButton;
        }

        public static string GetResourceString(Type cmd_type, Type default_resources_type, string key)
        {
            if (cmd_type is null)
            {
                throw new ArgumentNullException(nameof(cmd_type));
            }

            if (default_resources_type is null)
            {
                throw new ArgumentNullException(nameof(default_resources_type));
            }

            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException(nameof(cmd_type));
            }
            // ResourceManager(Type) reads the resources embedded in the type's assembly under its
            // full name, so each command can carry its own resource file.
            ResourceManager resource = new ResourceManager(cmd_type);
            ResourceManager default_resources = new ResourceManager(default_resources_type);
            // A null or empty value in the command's resources falls back to the default resource
            // type; the result can still be null when neither set defines the key.
            string value = resource.GetString(key);
            if (string.IsNullOrEmpty(value))
            {
                value = default_resources.GetString(key);
            }
            // Both managers are released after a single lookup, so every call loads the resource
            // sets again.
            resource.ReleaseAllResources();
            if (!object.ReferenceEquals(default_resources, resource))
            {
                default_resources.ReleaseAllResources();
            }
            return value;
        }

        public static BitmapSource GetResourceImage(Type cmd_type, Type default_resources_type, string key)
        {
            if (cmd_type is null)
            {
                throw new ArgumentNullException(nameof(cmd_type));
            }

            if (default_resources_type is null)
            {
                throw new ArgumentNullException(nameof(default_resources_type));
            }

            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException(nameof(cmd_type));
            }
            ResourceManager resource = new ResourceManager(cmd_type);
            ResourceManager default_resources = new ResourceManager(default_resources_type);
            // Mirrors GetResourceString, except that an object which is not a Bitmap counts as
            // missing and triggers the fallback.
            Bitmap bitmap = resource.GetObject(key) as Bitmap;
            if (bitmap is null)
            {
                bitmap = default_resources.GetObject(key) as Bitmap;
            }
            resource.ReleaseAllResources();
            if (!object.ReferenceEquals(default_resources, resource))
            {
                default_resources.ReleaseAllResources();
            }

            // Null means neither resource set had a bitmap for the key; callers assign this null
            // directly to button images.
            if(bitmap is null)
            {
                return null;
            }

            // The HBITMAP from GetHbitmap is a GDI handle; WPF copies it into a BitmapSource, so
            // the handle and the bitmap are released afterwards.
            IntPtr hBitmap = bitmap.GetHbitmap();
            try
            {
                return Imaging.CreateBitmapSourceFromHBitmap(
                                  hBitmap,
                                  IntPtr.Zero,
                                  Int32Rect.Empty,
                                  BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                Helper.DeleteObject(hBitmap);
                bitmap.Dispose();
            }
        }

        /// <summary>
        /// Panels on the given tab are reused by exact name. The warning, mode and view-mode panels
        /// are published only on first creation, so a repeated call returns the same panel without
        /// reassigning the static references.
        /// </summary>
        private static RibbonPanel GetOrCreatePanel(string panel_name, string tab_name, UIControlledApplication uic_app)
        {
            var ribbon_panel = uic_app.GetRibbonPanels(tab_name).FirstOrDefault(n => n.Name.Equals(panel_name, StringComparison.InvariantCulture));
            if (ribbon_panel is null)
            {
                ribbon_panel = uic_app.CreateRibbonPanel(tab_name, panel_name);
                if (panel_name == _warningPanelName)
                {
                    ExternalApplication.ContextWarningPanel = ribbon_panel;
                }
                if (panel_name == _modePanelName)
                {
                    ExternalApplication.ContextModePanel = ribbon_panel;
                }
                if (panel_name == _viewModePanelName)
                {
                    NormsManager.Instance.ContextModePanel = ribbon_panel;
                }
            }
            return ribbon_panel;
        }
    }
}
