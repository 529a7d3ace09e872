using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Valbevel.RalraVia.Example
{
    /// <summary>
    /// Does what the host does with the plug-in: loads the class its .addin manifest names, starts
    /// it, shows the ribbon it built, opens a small document and presses one of its buttons.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            // Only the first AddIn element is used. It must have Assembly, FullClassName and
            // AddInId children, or a null reference is thrown.
            var addIn = XDocument.Load(Path.Combine(folder, "Valbevel.RalraVia.addin")).Root.Element("AddIn");
            // The assembly path is taken relative to the folder of this program.
            var assembly = Assembly.LoadFrom(Path.Combine(folder, addIn.Element("Assembly").Value));
            var plugin = (IExternalApplication)Activator.CreateInstance(assembly.GetType(addIn.Element("FullClassName").Value));

            var uiApp = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
            // AddInId must parse as a guid, or the Guid constructor throws.
            var startup = new UIControlledApplication(uiApp, new AddInId(new Guid(addIn.Element("AddInId").Value)));
            Console.WriteLine("OnStartup: " + plugin.OnStartup(startup));

            var doc = new Document("Пример");
            doc.AddElement<Wall>(BuiltInCategory.OST_Walls, "Стена 1");
            doc.AddElement<Wall>(BuiltInCategory.OST_Walls, "Стена 2");
            // The document is opened after OnStartup, so any DocumentOpened handler the plug-in
            // registered there is already in place.
            uiApp.OpenDocument(doc);

            var buttons = new List<PushButton>();
            foreach (var tab in Autodesk.Windows.ComponentManager.Ribbon.Tabs.Where(t => t.Panels.Count > 0))
            {
                Console.WriteLine("Вкладка " + tab.AutomationName);
                // Panels are looked up by the tab's AutomationName, which must equal the tab name
                // the plug-in used.
                foreach (var panel in startup.GetRibbonPanels(tab.AutomationName))
                {
                    Console.WriteLine("  Панель " + panel.Name + (panel.Visible ? "" : " (скрыта)"));
                    foreach (var item in panel.GetItems())
                    {
                        Print(item, "    ", buttons);
                    }
                }
            }

            // The host runs a button's command only when its availability class allows it.
            var button = buttons.First(b => b.ClassName.EndsWith(".SelectWithoutNormsCommand"));
            // First throws when no such button exists. The button must name an availability class.
            var availability = (IExternalCommandAvailability)Activator.CreateInstance(assembly.GetType(button.AvailabilityClassName));
            if (availability.IsCommandAvailable(uiApp, new CategorySet()))
            {
                var command = (IExternalCommand)Activator.CreateInstance(assembly.GetType(button.ClassName));
                string message = null;
                // The command data wraps uiApp, so the command sees the opened document as active.
                var result = command.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
                var selected = uiApp.ActiveUIDocument.Selection.GetElementIds().Select(id => doc.GetElement(id).Name);
                Console.WriteLine($"{button.ItemText}: {result}, выбраны: {string.Join(", ", selected)}");
            }

            Console.WriteLine("OnShutdown: " + plugin.OnShutdown(startup));
        }

        /// <summary>
        /// Recurses into pulldowns, so buttons nested in them are collected too. Other item kinds
        /// are only printed.
        /// </summary>
        private static void Print(RibbonItem item, string indent, List<PushButton> buttons)
        {
            var state = (item.Visible ? "" : " (скрыта)") + (item.Enabled ? "" : " (недоступна)");
            // Line breaks in the text are turned into spaces to keep each item on one line.
            Console.WriteLine(indent + item.ItemText?.Replace("\n", " ") + state);
            if (item is PushButton pushButton)
            {
                buttons.Add(pushButton);
            }
            else if (item is PulldownButton pulldown)
            {
                foreach (var subItem in pulldown.GetItems())
                {
                    Print(subItem, indent + "  ", buttons);
                }
            }
        }
    }
}
