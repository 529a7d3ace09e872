/*
 * Feeds the norms panel for the current selection. Update takes either Revit-backed NormsElement
 * items or NormsElementProxy items. It sets a selection description and a common estimate number.
 * Only when exactly one item is selected does it call the matching UpdateProxiesView overload,
 * which builds one NormsProxyViewModel for element-level norms and parameters plus one per layer.
 * Norms and parameters with a negative or unparsable layer id go to the element, and the rest are
 * matched to layers by id. ChangeNormsCommand raises a Revit external event handled by
 * NormsChangeRequestEvent.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;
using System.Collections.ObjectModel;
using Valbevel.CommonUI.Mvvm;
using Valbevel.Common5d.Norms.Proxy;
using Valbevel.Common5d.Norms;
using Parameter = Valbevel.Common5d.Norms.Parameter;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.ViewModels
{
    public class NormsPanelViewModel : ObservableObject
    {
        private ObservableCollection<NormsElement> _elements;
        private NormsProxyViewModel _elementNorms;
        private ObservableCollection<NormsProxyViewModel> _layersNorms;
        private string _elementDescription;
        private ExternalEvent _exEvent;
        private Document _revitDoc;
        /// <summary>
        /// The handler instance is passed to ExternalEvent.Create in the constructor, so this field
        /// must be initialised before the constructor body runs.
        /// </summary>
        private NormsChangeRequestEvent _exEventHandler = new NormsChangeRequestEvent();
        /// <summary>
        /// Read once at construction; a later change to the mode is not seen until a new instance
        /// is created.
        /// </summary>
        private readonly bool _isAutonomusMode;
        public string _estimateNo;
        public ICommand ChangeNormsCommand { get; private set; }

        public NormsPanelViewModel()
        {
            _elementNorms = new NormsProxyViewModel();
            _layersNorms = new ObservableCollection<NormsProxyViewModel>();
            // Revit accepts model changes only inside its API context, so the command raises this
            // event instead of running the change directly.
            _exEvent = ExternalEvent.Create(_exEventHandler);
            _isAutonomusMode = RegistryTools.IsAutonomusMode();
            // The command is enabled only when IsAutonomusMode returned false.
            ChangeNormsCommand = new RelayCommand(o => OnChangeNormsCommand(), o => CanChangeNorms());
        }

        public string EstimateNo
        {
            get { return _estimateNo; }
            set { Set(ref _estimateNo, value); }
        }

        public ObservableCollection<NormsElement> Elements
        {
            get { return _elements; }
            set { Set(ref _elements, value); }
        }

        public NormsProxyViewModel ElementNorms
        {
            get { return _elementNorms; }
            set { Set(ref _elementNorms, value); }
        }

        public ObservableCollection<NormsProxyViewModel> LayersNorms
        {
            get { return _layersNorms; }
            set { Set(ref _layersNorms, value); }
        }

        public string ElementDescription
        {
            get { return _elementDescription; }
            set { Set(ref _elementDescription, value); }
        }

        /// <summary>
        /// These are computed, so the panel gets no change notification for them unless Update
        /// raises one by name.
        /// </summary>
        public bool HaveNorms => HaveElementNorms || HaveLayerNorms;

        public bool HaveElementNorms => _elementNorms != null && (_elementNorms.HaveNorms || _elementNorms.HaveParams);
        public bool HaveLayerNorms => _layersNorms != null && _layersNorms.Count > 0;

        /// <summary>
        /// _revitDoc is stored first because UpdateProxiesView for NormsElement reaches
        /// GetLayerInfo, which looks up the parent element in this document.
        /// </summary>
        public void Update(ObservableCollection<NormsElement> elements, List<NormsElementProxy> normProxies, Document revitDoc)
        {
            _revitDoc = revitDoc;
            _elements = elements;
            // Clears whatever the previous call left, so a multi-item selection ends with empty
            // element norms and no layers.
            _elementNorms.Reset();
            _layersNorms.Clear();
            // Null and empty are treated alike for both inputs; only when both are empty is the
            // "nothing selected" text shown.
            if ((elements == null || elements.Count == 0) && (normProxies == null || normProxies.Count == 0))
            {
                ElementDescription = "Не выбрано элементов с нормами";
            }
            else
            {
                // With several items selected, no norms are built, and the panel shows only the
                // count.
                if (elements?.Count > 1 || normProxies?.Count > 1)
                {
                    // The count prefers elements. If elements is null or empty it falls back to
                    // proxies; at this point at least one of the two collections has more than one
                    // item.
                    ElementDescription = $"Выбрано элементов с нормами: {(elements?.Count > 0 ? elements.Count : normProxies.Count)}";
                }
                else
                {
                    ElementDescription = "Выбран 1 элемент с нормами";
                    // Elements win when they hold exactly one item. Otherwise elements are null or
                    // empty, and since both can't be empty here, normProxies holds exactly one.
                    if (elements?.Count == 1)
                    {
                        NormsElement el = elements.First();
                        UpdateProxiesView(el);
                    }
                    else if (normProxies.Count == 1)
                    {
                        NormsElementProxy el = normProxies.First();
                        UpdateProxiesView(el);
                    }
                }
            }

            // Taken from the elements when there are any, else from the proxies; either overload
            // returns an empty string for null or empty input.
            EstimateNo = elements?.Count > 0
                ? GetEstimateNo(elements)
                : GetEstimateNo(normProxies);
            // Update writes _elements directly, and UpdateProxiesView replaces _elementNorms and
            // _layersNorms without their setters, so all bound names, including the computed Have*
            // flags, are announced here.
            OnPropertyChanged("Elements");
            OnPropertyChanged("ElementNorms");
            OnPropertyChanged("LayersNorms");
            OnPropertyChanged("HaveLayerNorms");
            OnPropertyChanged("HaveElementNorms");
            OnPropertyChanged("HaveNorms");
        }

        /// <summary>
        /// Returns a number only when all non-blank values agree. For example, "12", "12" and ""
        /// give "12"; "12" and "14" give an empty string; all blank also gives an empty string.
        /// </summary>
        private string GetEstimateNo(ObservableCollection<NormsElement> normElements)
        {
            if (normElements == null || !normElements.Any())
            {
                return string.Empty;
            }

            List<string> estimateNoList = normElements.Select(e => e.EstimateNo).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
            if (estimateNoList.Count() != 1)
            {
                return string.Empty;
            }

            return estimateNoList.First();
        }

        /// <summary>
        /// Same rule as the NormsElement overload, applied to proxy items.
        /// </summary>
        private string GetEstimateNo(List<NormsElementProxy> normElements)
        {
            if (normElements == null || !normElements.Any())
            {
                return string.Empty;
            }

            List<string> estimateNoList = normElements.Select(e => e.EstimateNo).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
            if (estimateNoList.Count() != 1)
            {
                return string.Empty;
            }

            return estimateNoList.First();
        }

        /// <summary>
        /// Builds the element-level view and one view per layer from a Revit-backed element, and
        /// replaces _elementNorms and _layersNorms with new instances.
        /// </summary>
        private void UpdateProxiesView(NormsElement element)
        {
            ObservableCollection<NormsParameterViewModel> paramsVms = new ObservableCollection<NormsParameterViewModel>();
            foreach (NormsParameter prm in element.Params)
            {
                // Without a layerId the view model reports -1, marking an element-level parameter.
                NormsParameterRevitViewModel paramVm = new NormsParameterRevitViewModel(sourceParam: prm);
                paramsVms.Add(paramVm);
            }

            Dictionary<int, ObservableCollection<NormsParameterViewModel>>
                layerParamsVms = new Dictionary<int, ObservableCollection<NormsParameterViewModel>>();
            if (element.HasLayers)
            {
                foreach (NormsElementLayer layer in element.Layers)
                {
                    ObservableCollection<NormsParameterViewModel> lprmsVms = new ObservableCollection<NormsParameterViewModel>();
                    foreach (NormsParameter prm in layer.Params)
                    {
                        NormsParameterRevitViewModel paramVm = new NormsParameterRevitViewModel(sourceParam: prm, layerId: layer.LayerId);
                        lprmsVms.Add(paramVm);
                    }

                    // Add throws if two layers share a LayerId.
                    layerParamsVms.Add(layer.LayerId, lprmsVms);
                }
            }

            ObservableCollection<NormViewModel> normsVms = new ObservableCollection<NormViewModel>();
            Dictionary<int, ObservableCollection<NormViewModel>>
                layerNormsVms = new Dictionary<int, ObservableCollection<NormViewModel>>();
            // Groups keep the order in which each layer id first appears. If norms carry two
            // different negative ids, the later group replaces the earlier one as the
            // element-level list.
            foreach (IGrouping<int, NormModel> grp in element.Norms.GroupBy(norm => norm.LayerId))
            {
                ObservableCollection<NormViewModel> lnormsVms = new ObservableCollection<NormViewModel>();
                foreach (NormModel norm in grp)
                {
                    lnormsVms.Add(new NormRevitViewModel(norm: norm));
                }

                if (grp.Key < 0)
                {
                    normsVms = lnormsVms;
                }
                else
                {
                    layerNormsVms.Add(grp.Key, lnormsVms);
                }
            }

            // Element-level norms stay empty when no norm has a negative layer id.
            _elementNorms = new NormsProxyViewModel(normsVms, paramsVms);

            _layersNorms = new ObservableCollection<NormsProxyViewModel>();
            // Layers are visited in element.Layers order, so the panel keeps the structure's layer
            // order, not the grouping order.
            if (layerNormsVms.Count > 0 || layerParamsVms.Count > 0)
            {
                foreach (NormsElementLayer lay in element.Layers)
                {
                    ObservableCollection<NormViewModel> layerNorms = new ObservableCollection<NormViewModel>();
                    if (layerNormsVms.ContainsKey(lay.LayerId))
                    {
                        layerNorms = layerNormsVms[lay.LayerId];
                    }

                    ObservableCollection<NormsParameterViewModel> layerParams = new ObservableCollection<NormsParameterViewModel>();
                    if (layerParamsVms.ContainsKey(lay.LayerId))
                    {
                        layerParams = layerParamsVms[lay.LayerId];
                    }

                    if (layerNorms.Count > 0 || layerParams.Count > 0)
                    {
                        // A layer is shown when it has no norms, or when its first norm is not
                        // ignored; only the first norm is checked. A layer with only parameters is
                        // always shown.
                        if (layerNorms.Count == 0 || (layerNorms.Count > 0 && !layerNorms[0].IsIgnored))
                        {
                            // Needs _revitDoc to be set; Update does this before calling here.
                            string layerInfo = GetLayerInfo(element.ParentElementId, lay);
                            _layersNorms.Add(new NormsProxyViewModel(layerNorms, layerParams, layerInfo));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same layout as the NormsElement overload, but layer ids are strings. Any id that
        /// int.TryParse rejects becomes -1 and is treated as element-level.
        /// </summary>
        private void UpdateProxiesView(NormsElementProxy element)
        {
            ObservableCollection<NormsParameterViewModel> paramsVms = new ObservableCollection<NormsParameterViewModel>();
            foreach (Parameter prm in element.UserParameters)
            {
                // Parameters with this exact name are left out of both the element and the layer
                // parameter lists.
                if (prm.Name == "Смета №")
                    continue;

                NormsParameterCommonViewModel paramVm = new NormsParameterCommonViewModel(source: prm);
                paramsVms.Add(paramVm);
            }

            Dictionary<int, ObservableCollection<NormsParameterViewModel>>
                layerParamsVms = new Dictionary<int, ObservableCollection<NormsParameterViewModel>>();
            // Null and empty layer lists both skip this block.
            if (element.Layers?.Count > 0)
            {
                foreach (Layer layer in element.Layers)
                {
                    // Two layers with unparsable ids both map to -1; the later one's parameters
                    // are kept for that key.
                    int layerId = int.TryParse(layer.LayerId, out int parsedId) ? parsedId : -1;
                    ObservableCollection<NormsParameterViewModel> lprmsVms = new ObservableCollection<NormsParameterViewModel>();
                    foreach (Parameter prm in layer.Parameters)
                    {
                        if (prm.Name == "Смета №")
                            continue;

                        NormsParameterCommonViewModel paramVm = new NormsParameterCommonViewModel(source: prm, layerId: layerId);
                        lprmsVms.Add(paramVm);
                    }

                    layerParamsVms[layerId] = lprmsVms;
                }
            }

            ObservableCollection<NormViewModel> normsVms = new ObservableCollection<NormViewModel>();
            Dictionary<int, ObservableCollection<NormViewModel>> layerNormsVms = new Dictionary<int, ObservableCollection<NormViewModel>>();
            // A norm whose layer id is null, blank or not an integer gets key -1, so it joins the
            // element-level norms.
            foreach (IGrouping<int, Norm> grp in element.Norms.GroupBy(norm =>
                     {
                         bool success = int.TryParse(norm.LayerId, out int layerId);
                         layerId = success ? layerId : -1;
                         return layerId;
                     }))
            {
                ObservableCollection<NormViewModel> lnormsVms = new ObservableCollection<NormViewModel>();
                foreach (Norm norm in grp)
                {
                    lnormsVms.Add(new NormCommonViewModel(norm: norm));
                }

                if (grp.Key < 0)
                {
                    normsVms = lnormsVms;
                }
                else
                {
                    layerNormsVms.Add(grp.Key, lnormsVms);
                }
            }

            // Element-level parameters come only from UserParameters; a layer whose id parses to
            // -1 keeps its own parameter list.
            _elementNorms = new NormsProxyViewModel(normsVms, paramsVms);

            _layersNorms = new ObservableCollection<NormsProxyViewModel>();
            // The null check is needed here because norm groups can exist even when the proxy has
            // no layers.
            if ((layerNormsVms.Count > 0 || layerParamsVms.Count > 0) && element.Layers != null)
            {
                foreach (Layer lay in element.Layers)
                {
                    // Parsed the same way as above, so the lookups below use the same keys the
                    // dictionaries were filled with.
                    bool success = int.TryParse(lay.LayerId, out int layerId);
                    layerId = success ? layerId : -1;

                    ObservableCollection<NormViewModel> layerNorms = new ObservableCollection<NormViewModel>();
                    if (layerNormsVms.ContainsKey(layerId))
                    {
                        layerNorms = layerNormsVms[layerId];
                    }

                    ObservableCollection<NormsParameterViewModel> layerParams =
                        new ObservableCollection<NormsParameterViewModel>();
                    if (layerParamsVms.ContainsKey(layerId))
                    {
                        layerParams = layerParamsVms[layerId];
                    }

                    if (layerNorms.Count > 0 || layerParams.Count > 0)
                    {
                        // Same visibility rule as the Revit overload: hidden only when the first
                        // norm of the layer is ignored.
                        if (layerNorms.Count == 0 || (layerNorms.Count > 0 && !layerNorms[0].IsIgnored))
                        {
                            // Proxy layers carry function and material as text, so no document
                            // lookup or width is used here.
                            string layerInfo = GetLayerInfo(lay);
                            _layersNorms.Add(new NormsProxyViewModel(layerNorms, layerParams, layerInfo));
                        }
                    }
                }
            }
        }

        private void OnChangeNormsCommand()
        {
            // Only queues the request; NormsChangeRequestEvent runs later, when Revit calls it.
            _exEvent.Raise();
        }

        private bool CanChangeNorms()
        {
            return !_isAutonomusMode;
        }

        /// <summary>
        /// Builds "function: material: width mm" from the host's compound structure. Returns an
        /// empty string when the parent has no host attributes, no compound structure or no
        /// layer of that id.
        /// </summary>
        private string GetLayerInfo(string parentElementId, NormsElementLayer elementLayer)
        {
            // GetElement with a string looks the element up by its unique id.
            var parent = _revitDoc.GetElement(parentElementId);
            var hostObj = parent.GetHostObjAttributes();
            if (hostObj == null)
            {
                return string.Empty;
            }

            CompoundStructure compound = hostObj.GetCompoundStructure();
            if (compound == null)
            {
                return string.Empty;
            }

            // Matches the model layer by its id against the compound structure's layer ids; the
            // first match is used.
            CompoundStructureLayer compLayer = compound.GetLayers().FirstOrDefault(l => l.LayerId == elementLayer.LayerId);
            if (compLayer == null)
            {
                return string.Empty;
            }
            // For example, an internal width of 0.5 ft gives 152.4, producing a result like
            // "<function>: <material>: 152.4 мм".
            double compLayerWidth = GetLayerWidthInMm(compLayer);
            string funcName = GetFunctionName(compLayer.Function);
            return $"{funcName}: {elementLayer.MaterialName}: {compLayerWidth} мм";
        }

        /// <summary>
        /// Returns null, not an empty string, for a null layer; a non-null layer always gives
        /// "Function: MaterialName", even when both are empty.
        /// </summary>
        private string GetLayerInfo(Layer layer)
        {
            if (layer == null)
            {
                return null;
            }

            return layer.Function + ": " + layer.MaterialName;
        }

        private double GetLayerWidthInMm(CompoundStructureLayer lay)
        {
            // Revit stores lengths in internal units; rounding to 8 decimals removes conversion
            // noise such as 152.40000000000001.
            return Math.Round(UnitUtils.ConvertFromInternalUnits(lay.Width, UnitTypeId.Millimeters), 8);
        }

        /// <summary>
        /// Maps the listed layer functions to fixed display labels.
        /// </summary>
        private string GetFunctionName(MaterialFunctionAssignment layFunction)
        {
            switch (layFunction)
            {
                case MaterialFunctionAssignment.Substrate:
                    return "Основа";
                case MaterialFunctionAssignment.Structure:
                    return "Структура";
                case MaterialFunctionAssignment.Insulation:
                    return "Термическая/воздушная прослойка";
                case MaterialFunctionAssignment.Finish1:
                    return "Отделка 1";
                case MaterialFunctionAssignment.Finish2:
                    return "Отделка 2";
                case MaterialFunctionAssignment.Membrane:
                    return "Изолирующее покрытие";
                case MaterialFunctionAssignment.StructuralDeck:
                    return "Несущая оставляемая опалубка";
                // Values without a label, for example MaterialFunctionAssignment.None, are shown
                // by their enum name.
                default:
                    return layFunction.ToString();
            }
        }
    }
}
