/*
 * Sorts the document's elements into warning groups for a window, taking the element ids from
 * SelectionModel. The constructor runs one of two branches, chosen by isReexport. Each branch sets
 * Title and adds a WarningViewModel for every group that has members. The groups are LINQ queries
 * that run again on each Count() and Select, so every pass calls GetElement and GetNormsElement
 * once more.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;
using Valbevel.CommonUI.Mvvm;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;

namespace Valbevel.RalraVia.ViewModels
{
    public class WarningWindowViewModel : ObservableObject
    {
        public WarningWindowViewModel(Document revitDoc, bool isReexport)
        {
            Warnings = new ObservableCollection<WarningViewModel>();
            // In re-export mode these ids are excluded; otherwise they are the source of the first
            // three groups.
            var neededToResetNormsIds = SelectionModel.GetNeededToResetNormsElementIds(revitDoc);
            
            if (isReexport)
            {
                Title = "Изменения, которые требуют повторной выгрузки сметных норм в сметную программу:";
                // Changed elements that still need their norms reset are left to the other mode.
                var changedIds = SelectionModel.GetChangedElementIds(revitDoc).Except(neededToResetNormsIds);

                // Added means not yet exported. Deleted means exported but with no norms. Because
                // exported status splits the two, no id can be in both.
                var addedIds = changedIds.Where(id => !revitDoc.GetElement(id).GetNormsElement().IsExported);
                var deletedIds = changedIds.Where(id =>
                {
                    var el = revitDoc.GetElement(id).GetNormsElement();
                    return el.IsExported && !el.HasNorms;
                });
                // The remainder are exported and have norms. For ids 1 (not exported), 2
                // (exported, no norms) and 3 (exported, with norms), added is {1}, deleted is {2}
                // and changed is {3}.
                var changedElementIds = changedIds.Except(addedIds).Except(deletedIds);
                if (addedIds.Count() > 0)
                {
                    // Groups are added in the order added, deleted, changed, and each heading
                    // carries its element count.
                    var elements = new ObservableCollection<WarningElement>(addedIds.Select(id => new WarningElement(revitDoc.GetElement(id))));
                        
                    var warning = new WarningViewModel
                    {
                        WarningName = $"Добавлены элементы со сметными нормами ({elements.Count})",
                        Elements = elements
                    };
                    Warnings.Add(warning);
                }
                if (deletedIds.Count() > 0)
                {
                    var elements = new ObservableCollection<WarningElement>(deletedIds.Select(id => new WarningElement(revitDoc.GetElement(id))));

                    var warning = new WarningViewModel
                    {
                        WarningName = $"Удалены сметные нормы ({elements.Count})",
                        Elements = elements
                    };
                    Warnings.Add(warning);
                }
                if (changedElementIds.Count() > 0)
                {
                    var elements = new ObservableCollection<WarningElement>(changedElementIds.Select(id => new WarningElement(revitDoc.GetElement(id))));
                        
                    var warning = new WarningViewModel
                    {
                        WarningName = $"Изменились элементы со сметными нормами ({elements.Count})",
                        Elements = elements
                    };
                    Warnings.Add(warning);
                }
                else
                {
                    // This else belongs only to the changed-elements check. The empty group
                    // appears whenever no changed ids remain, whatever the added and deleted
                    // groups hold.
                    var warning = new WarningViewModel
                    {
                        WarningName = "Элементы со сметными нормами были удалены",
                        Elements = new ObservableCollection<WarningElement>()
                    };
                    Warnings.Add(warning);
                }

                // Returning here keeps the Title and groups of the other mode from being applied.
                return;
            }

            Title = "Изменения, которые требуют добавления или обновления сметных норм:";

            // The three filters run independently over the same ids, so one element can show up in
            // several groups.
            var withoutNormsIds = neededToResetNormsIds.Where(id => !revitDoc.GetElement(id).GetNormsElement().HasNorms);

            var invalidNormsIds = neededToResetNormsIds.Where(id => revitDoc.GetElement(id).GetNormsElement().HaveInvalidNorms);

            var changedParamElementIds = neededToResetNormsIds.Where(id => revitDoc.GetElement(id).GetNormsElement().HaveChangedParams);

            // Added elements come from SelectionModel separately and are not taken from the
            // needed-to-reset ids.
            var addedElementIds = SelectionModel.GetAddedElementIds(revitDoc);

            if (withoutNormsIds.Count() > 0)
            {
                var elements = new ObservableCollection<WarningElement>(withoutNormsIds.Select(id => new WarningElement(revitDoc.GetElement(id))));

                var warning = new WarningViewModel
                {
                    WarningName = $"Сметные нормы отсутствуют или удалены ({elements.Count})",
                    Elements = elements
                };
                Warnings.Add(warning);
            }
            
            if (invalidNormsIds.Count() > 0)
            {
                var elements = new ObservableCollection<WarningElement>(invalidNormsIds.Select(id => new WarningElement(revitDoc.GetElement(id))));
            
                var warning = new WarningViewModel
                {
                    WarningName = $"Сметные нормы не могут быть рассчитаны ({elements.Count})",
                    Elements = elements,
                };
                
                Warnings.Add(warning);
            }
            
            if (changedParamElementIds.Count() > 0)
            {
                var elements = new ObservableCollection<WarningElement>(changedParamElementIds.Select(id => new WarningElement(revitDoc.GetElement(id))));
                
                var warning = new WarningViewModel
                {
                    WarningName = $"Изменены параметры ({elements.Count})",
                    Elements = elements
                };
                Warnings.Add(warning);
            }

            // The result has a Count property, so it is a materialized collection rather than a
            // deferred query.
            if (addedElementIds.Count > 0)
            {
                var elements = new ObservableCollection<WarningElement>(addedElementIds.Select(id => new WarningElement(revitDoc.GetElement(id))));

                var warning = new WarningViewModel
                {
                    WarningName = $"Добавлены элементы ({elements.Count})",
                    Elements = elements
                };
                Warnings.Add(warning);
            }
        }

        /// <summary>
        /// Filled in the constructor in group order; an empty collection means no group qualified.
        /// </summary>
        public ObservableCollection<WarningViewModel> Warnings { get; set; }
        public string Title { get; private set; }
    }
}
