/*
 * Backs a settings window that decides what is uploaded from a Revit document: which physical
 * categories and their parameters, which non-physical categories, which schedules, and whether
 * linked files and linked MEP systems are included. The constructor loads saved choices from
 * XmlSettings and SettingsHolder, scans the document for categories, MEP system categories and
 * schedules, and only then subscribes change handlers. Each category toggle is mirrored into
 * CategoriesDisabledDict as it happens, and toggling a linked MEP system adds or removes that
 * system's category rows. Schedule checkboxes support Shift-range selection, driven by the key
 * commands and a remembered last-changed index.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Valbevel.CommonUI.Mvvm;
using Valbevel.Common5d.Infrastructure.Enums;
using Valbevel.RalraVia.Enumerations;
using Valbevel.RalraVia.Holders;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.VMProxy;

namespace Valbevel.RalraVia.ViewModels
{
  public class SettingsWindowViewModel : ObservableObject
  {
    /// <summary>
    /// Built from a raw category value; OnCategorySettingsChanged adds and removes it together with
    /// OST_Walls, so both stay in step in CategoriesDisabledDict.
    /// </summary>
    private const BuiltInCategory StackedWallsCategory = (BuiltInCategory)(-2003500);

    private Document _revitDoc;
    /// <summary>
    /// True while a Shift key is held over the schedules list, which makes
    /// OnSchedulePropertyChanged fill a range instead of changing one item; SetStateForAllSchedules
    /// clears it for the duration of a bulk change.
    /// </summary>
    private bool _expandedSchedulesSelectionMode;
    private bool _uploadLinkedFiles;
    private ObservableCollection<NonPhysicalCategoryItem> _nonPhysicalCategories;
    private bool _uploadSchedulesInfo;

    /// <summary>
    /// Categories the user has turned off, keyed by category with a display name; seeded from
    /// SettingsHolder and kept current by OnCategorySettingsChanged.
    /// </summary>
    public Dictionary<BuiltInCategory, string> CategoriesDisabledDict { get; set; }
    /// <summary>
    /// Flags per MEP system type; the getters below read a missing key as false, while the setters
    /// write the key directly.
    /// </summary>
    public Dictionary<MepSystems, bool> UploadLinkedSystemsDict { get; set; }

    public bool IsEnabledButtonOk => CountSelectCategories > 0;
    /// <summary>
    /// Recomputed on every read; the view only learns of changes when MakeOnPropertyChanged raises
    /// it.
    /// </summary>
    public int CountSelectCategories => CategoriesSettings.Where(o => o.Sel).Count();
    
    public DbConnectionSettingsViewModel DbConnectionSettings { get; }

    #region Defining properties
    /// <summary>
    /// The setter stores the flag before calling UpdateCategorySettingsWithMEPCategories, because
    /// that method reads the flag back from UploadLinkedSystemsDict to decide whether to add or
    /// remove rows.
    /// </summary>
    public bool UploadLinkedMechanicalSystems
    {
      get
      {
        if(!UploadLinkedSystemsDict.ContainsKey(MepSystems.Mechanical))
        {
          return false;
        }
        return UploadLinkedSystemsDict[MepSystems.Mechanical];
      }
      set
      {
        UploadLinkedSystemsDict[MepSystems.Mechanical] = value;
        OnPropertyChanged("UploadLinkedMechanicalSystems");
        UpdateCategorySettingsWithMEPCategories(MepSystems.Mechanical);
      }
    }

    /// <summary>
    /// Same store-then-update order as UploadLinkedMechanicalSystems, for piping systems.
    /// </summary>
    public bool UploadLinkedPipingSystems
    {
      get
      {
        if(!UploadLinkedSystemsDict.ContainsKey(MepSystems.Piping))
        {
          return false;
        }
        return UploadLinkedSystemsDict[MepSystems.Piping];
      }
      set
      {
        UploadLinkedSystemsDict[MepSystems.Piping] = value;
        OnPropertyChanged("UploadLinkedPipingSystems");
        UpdateCategorySettingsWithMEPCategories(MepSystems.Piping);
      }
    }

    /// <summary>
    /// Same store-then-update order as UploadLinkedMechanicalSystems, for electrical systems.
    /// </summary>
    public bool UploadLinkedElectricalSystems
    {
      get
      {
        if(!UploadLinkedSystemsDict.ContainsKey(MepSystems.Electrical))
        {
          return false;
        }
        return UploadLinkedSystemsDict[MepSystems.Electrical];
      }
      set
      {
        UploadLinkedSystemsDict[MepSystems.Electrical] = value;
        OnPropertyChanged("UploadLinkedElectricalSystems");
        UpdateCategorySettingsWithMEPCategories(MepSystems.Electrical);
      }
    }

    public bool UploadLinkedFiles
    {
      get => _uploadLinkedFiles;
      set => Set(ref _uploadLinkedFiles, value, nameof(UploadLinkedFiles));
    }

    public ObservableCollection<NonPhysicalCategoryItem> NonPhysicalCategories
    {
      get => _nonPhysicalCategories;
      private set
      {
        _nonPhysicalCategories = value;
        OnPropertyChanged(nameof(NonPhysicalCategories));
      }
    }
    /// <summary>
    /// Distinct categories of each MEP system type's elements in the document, filled once in the
    /// constructor; only types present as keys in UploadLinkedSystemsDict get an entry.
    /// </summary>
    private readonly Dictionary<MepSystems, HashSet<BuiltInCategory>> _mepSystemCategories = new Dictionary<MepSystems, HashSet<BuiltInCategory>>();
    /// <summary>
    /// Index in Schedules of the last schedule whose IsChecked changed, or -1 before the first
    /// change; it is the anchor for Shift-range selection.
    /// </summary>
    private int _lastScheduleCheckedIndex = -1;
    /// <summary>
    /// UniqueIds of schedules already marked for export when the window opened, kept as a snapshot
    /// for GetUncheckedScheduleNames.
    /// </summary>
    private readonly List<string> _checkedIds = new List<string>();
    public bool UploadSchedulesInfo
    {
      get => _uploadSchedulesInfo;
      set => Set(ref _uploadSchedulesInfo, value, nameof(UploadSchedulesInfo));
    }
    #endregion

    #region Commands

    public ICommand SelectAllCategoriesCommand { get; private set; }
    public ICommand ResetAllCategoriesCommand { get; private set; }
    public ICommand InvertCategoriesCommand { get; private set; }
    public ICommand SelectAllSchedulesCommand { get; private set; }
    public ICommand DeselectAllSchedulesCommand { get; private set; }
    /// <summary>
    /// These take the raw key event argument and have no CanExecute; they only switch the Shift
    /// range mode on and off.
    /// </summary>
    public ICommand SchedulesPreviewKeyDownCommand { get; }
    public ICommand SchedulesPreviewKeyUpCommand { get; }

    #endregion

    public SettingsWindowViewModel(Document revitDoc)
    {
      // Saved plugin settings supply the database type and connection string for the connection
      // view-model, and the interop type falls back to None.
      var previousSettings = XmlSettings.LoadPluginSettings();
      DbConnectionSettings = new DbConnectionSettingsViewModel(previousSettings.Db5dType, previousSettings.Db5dConnectionString)
      {
        Interop5dType = previousSettings?.Interop5dType ?? NormsInteropType.None
      };

      #region Create Command

      SelectAllCategoriesCommand
      = new RelayCommand(o => OnSelectAllCategoriesCommand(), o => CanSelectAllCategories());

      ResetAllCategoriesCommand
      = new RelayCommand(o => OnResetAllCategoriesCommand(), o => CanResetAllCategories());

      InvertCategoriesCommand
      = new RelayCommand(o => OnInvertCategoriesCommand(), o => CanInvertCategories());

      SelectAllSchedulesCommand = new RelayCommand(o => OnSelectAllSchedulesCommand(), o => CanSelectAllSchedules());
      DeselectAllSchedulesCommand = new RelayCommand(o => OnDeselectAllSchedulesCommand(), o => CanDeselectAllSchedules());

      SchedulesPreviewKeyDownCommand = new RelayCommand(OnSchedulesPreviewKeyDown);
      SchedulesPreviewKeyUpCommand = new RelayCommand(OnSchedulesPreviewKeyUp);

      // Uses the revitDoc parameter because _revitDoc is not assigned yet at this point.
      NonPhysicalCategories = LoadNonPhysicalCategories(revitDoc);

      #endregion

      // Must be set before CreateCategoriesSettings, which reads _revitDoc rather than the
      // parameter.
      _revitDoc = revitDoc;

      Dictionary<BuiltInCategory, string> disabledCategories = SettingsHolder.LoadDisabledCategories();
      // Must be filled before CreateCategoriesSettings runs, since that method uses it to restore
      // which rows start unselected; the window edits this copy, not the loaded dictionary.
      CategoriesDisabledDict = new Dictionary<BuiltInCategory, string>(disabledCategories);

      CategoriesSettings = CreateCategoriesSettings();
      Dictionary<MepSystems, bool> linkedSystemSettings = SettingsHolder.LoadLinkedSystemsSettings();
      UploadLinkedSystemsDict = new Dictionary<MepSystems, bool>(linkedSystemSettings);

      // MEP Systems Categories
      foreach (MepSystems mepType in UploadLinkedSystemsDict.Keys)
      {
        // Collects the categories of each system type's elements, so that toggling the system
        // later knows which rows to add or remove; if mechanical systems in the document fall into
        // two categories, both land in its set.
        if (!_mepSystemCategories.ContainsKey(mepType))
        {
          _mepSystemCategories[mepType] = new HashSet<BuiltInCategory>();
        }

        IEnumerable<Element> mepSystems = SelectionModel.SelectMepSystems(revitDoc, mepType);
        foreach (Element system in mepSystems)
        {
          BuiltInCategory bic = system.Category.GetBuiltInCategory();
          _mepSystemCategories[mepType].Add(bic);
        }
      }

      UploadLinkedFiles = SettingsHolder.UploadLinkedFiles;
      IEnumerable<ViewSchedule> allSchedules = revitDoc.GetAllSchedules();
      // Sorted by name; Shift-range selection works on indexes in this order.
      Schedules = allSchedules
          .Select(s => new ScheduleViewModel(s))
          .OrderBy(vm => vm.Name)
          .ToList();

      ILookup<string, string> checkedIds = revitDoc.GetSchedulesForExportIds().ToLookup(v => v);
      foreach (ScheduleViewModel schedule in Schedules)
      {
        // IsChecked is set before the handler is subscribed below, so restoring the saved state
        // neither moves the range anchor nor triggers range filling.
        schedule.IsChecked = checkedIds.Contains(schedule.Source.UniqueId);
        if (schedule.IsChecked)
          _checkedIds.Add(schedule.Source.UniqueId);

        schedule.PropertyChanged += OnSchedulePropertyChanged;
      }

      UploadSchedulesInfo = SettingsHolder.LoadSchedulesUploadSettings();

      // Raised once so the selected count and the OK button reflect the restored category
      // selection.
      MakeOnPropertyChanged();
    }
    private void SetStateForAllSchedules(bool state)
    {
      // Shift mode is suspended so that each IsChecked change is not expanded into a range fill,
      // and is restored afterwards; the handler still records an index for each change it
      // receives.
      bool currentMode = _expandedSchedulesSelectionMode;
      _expandedSchedulesSelectionMode = false;
      foreach (ScheduleViewModel schedule in Schedules)
      {
        schedule.IsChecked = state;
      }
      _expandedSchedulesSelectionMode = currentMode;
    }
    private void MakeOnPropertyChanged()
    {
      OnPropertyChanged("CountSelectCategories");
      OnPropertyChanged("IsEnabledButtonOk");
    }

    #region Categories

    public ObservableCollection<CategorySettings> CategoriesSettings { get; }
    private ObservableCollection<CategorySettings> CreateCategoriesSettings()
    {
      // Builds one row per distinct category among physical elements, taking parameters from the
      // first element met in that category; rows are then sorted, rows found in
      // CategoriesDisabledDict are unselected, and every row is subscribed to
      // OnCategorySettingsChanged.
      IEnumerable<Element> allElements = SelectionModel.SelectAllPhysicalElements(_revitDoc);
      HashSet<int> containsIds = new HashSet<int>();
      List<CategorySettings> availableCategories = new List<CategorySettings>();

      //запрос всех параметров по каждой категории
      foreach (Element instance in allElements)
      {
        Category category = instance.Category;
        // Elements without a category, categories already seen (tracked as int ids) and categories
        // XmlDocumentCreator ignores are skipped, so only the first element of each category
        // supplies parameters.
        if (category is null || containsIds.Contains((int)category.GetBuiltInCategory()) || XmlDocumentCreator.IsLoadIgnoredCategory(category))
        {
          continue;
        }

        //нужно создавать новые категории, так как если редактировать категории из кэша, они не будут перезагружаться при новом запуске окна (до перезагрузки Revit)
        //рекомендованный способ редактирования backup - добавлять и удалять внутренний параметр (плагинный), но он может удаляться вручную при экспорте/импорте настроек

        //boolеan параметры не фильтруются, так как просто не попадают в коллекцию, а заблокированные - уже ушли выше
        HashSet<string> disabledParameters = new HashSet<string>(category.GetDisabledParameters());
        List<ParameterEnableSettings> categoryParsForElement = GetParametersForElements(instance, disabledParameters);

        CategorySettings newCategory = new CategorySettings(
           category.GetBuiltInCategory(),
           category.FullName(),
           categoryParsForElement);

        availableCategories.Add(newCategory);
        containsIds.Add((int)category.GetBuiltInCategory());
      }
      // Culture-sensitive string comparison on the display name.
      availableCategories.Sort((o1, o2) => o1.Name.CompareTo(o2.Name));

      //если же категории существуют в кэше - выбираем из них нужные положения
      foreach (CategorySettings category in availableCategories)
      {
        if (CategoriesDisabledDict.ContainsKey(category.Id))
        {
          // Done before subscribing at the next step, so restoring the saved state does not run
          // OnCategorySettingsChanged.
          category.Sel = false;
        }

        category.PropertyChanged += OnCategorySettingsChanged;
      }

      return new ObservableCollection<CategorySettings>(availableCategories);
    }
    public void UpdateCategorySettingsWithMEPCategories(MepSystems mepType)
    {
      // Adds a row for each category of the given system when the system is enabled and the row is
      // absent, and removes an existing row when it is disabled; a system with no elements in the
      // document changes nothing.
      if (!_mepSystemCategories.ContainsKey(mepType) || !_mepSystemCategories[mepType].Any())
      {
        return;
      }

      // The property setters write this key before calling here, so the indexer finds it on that
      // path.
      bool isMEPEnabled = UploadLinkedSystemsDict[mepType];
      foreach (BuiltInCategory cat in _mepSystemCategories[mepType])
      {
        CategorySettings categorySettings = CategoriesSettings.FirstOrDefault(c => c.Id == cat);

        // если новая категория, добавляем ее
        // если не новая и MEP не доступно - удаляем ее
        if (categorySettings == null && isMEPEnabled)
        {
          Category category = Category.GetCategory(_revitDoc, cat);
          // Rows added this way carry an empty parameter list and get the same change subscription
          // as scanned rows.
          CategorySettings newCategory = new CategorySettings(cat, category.FullName(), new List<ParameterEnableSettings>());
          newCategory.PropertyChanged += OnCategorySettingsChanged;
          CategoriesSettings.Add(newCategory);
        }
        else if (categorySettings != null && !isMEPEnabled)
        {
          CategoriesSettings.Remove(categorySettings);
        }

        OnPropertyChanged("CategoriesSettings");
      }
    }

    private void OnCategorySettingsChanged(object sender, PropertyChangedEventArgs args)
    {
      // Runs for any property change raised by a row, not only Sel, and first refreshes the count
      // and the OK button.
      MakeOnPropertyChanged();

      CategorySettings categorySettings = (CategorySettings)sender;
      // A selected row loses its disabled entry and an unselected row gains one with its name if
      // absent; walls bring the StackedWallsCategory entry along in both directions.
      if (categorySettings.Sel)
      {
        CategoriesDisabledDict.Remove(categorySettings.Id);

        if (categorySettings.Id == BuiltInCategory.OST_Walls)
        {
          CategoriesDisabledDict.Remove(StackedWallsCategory);
        }
      }
      else
      {
        if (!CategoriesDisabledDict.ContainsKey(categorySettings.Id))
        {
          CategoriesDisabledDict[categorySettings.Id] = categorySettings.Name;

          if (categorySettings.Id == BuiltInCategory.OST_Walls)
          {
            CategoriesDisabledDict[StackedWallsCategory] = "Составные стены";
          }
        }
      }
    }

    #region Category selection commands
    private void OnSelectAllCategoriesCommand()
    {
      // Only unselected rows are touched, and each change goes through OnCategorySettingsChanged
      // via the row's event.
      foreach (CategorySettings categorySettings in CategoriesSettings)
      {
        if (!categorySettings.Sel)
        {
          categorySettings.Sel = true;
        }
      }
    }
    public bool CanSelectAllCategories()
    {
      // Enabled unless every row is already selected; an empty list gives 0 == 0 and disables the
      // command.
      return !(CountSelectCategories == CategoriesSettings.Count());
    }

    private void OnResetAllCategoriesCommand()
    {
      foreach (CategorySettings categorySettings in CategoriesSettings)
      {
        if (categorySettings.Sel)
        {
          categorySettings.Sel = false;
        }
      }
    }
    public bool CanResetAllCategories()
    {
      return CountSelectCategories > 0;
    }

    private void OnInvertCategoriesCommand()
    {
      // Each row flips through its own Sel setter, so CategoriesDisabledDict is updated row by
      // row.
      foreach (CategorySettings categorySettings in CategoriesSettings)
      {
        if (categorySettings.Sel)
        {
          categorySettings.Sel = false;
        }
        else
        {
          categorySettings.Sel = true;
        }
      }
    }
    public bool CanInvertCategories()
    {
      // Enabled whenever there is at least one row.
      return CategoriesSettings.Count() > 0;
    }
    #endregion

    #endregion

    #region Schedules

    public List<ScheduleViewModel> Schedules { get; }

    //only selected schedules must be uploaded
    public List<ViewSchedule> GetCheckedSchedules()
    {
      // The result follows the order of Schedules, which is by name.
      return Schedules.Where(s => s.IsChecked).Select(s => s.Source).ToList();
    }

    /// <summary>
    /// Возвращает имена спецификаций, которые были отмечены для выгрузки, но сняты в окне
    /// </summary>
    public List<string> GetUncheckedScheduleNames()
    {
      // Compares the snapshot taken at opening with what is checked now; if A and B were checked
      // at opening and the user clears B and checks C, only B's name is returned.
      ILookup<string, string> checkedIds = GetCheckedSchedules().Select(s => s.UniqueId).ToLookup(v => v);
      List<string> @unchecked = new List<string>();

      foreach (string id in _checkedIds)
      {
        if (!checkedIds.Contains(id))
        {
          @unchecked.Add(id);
        }
      }

      // Names are resolved by looking each UniqueId up in the document again.
      return @unchecked.Select(id => _revitDoc.GetElement(id).Name).ToList();
    }

    private bool CanSelectAllSchedules()
    {
      // Enabled while at least one schedule is unchecked.
      return Schedules.Any(s => !s.IsChecked);
    }
    private void OnSelectAllSchedulesCommand()
    {
      SetStateForAllSchedules(true);
    }
    private bool CanDeselectAllSchedules()
    {
      // Enabled while at least one schedule is checked.
      return Schedules.Any(s => s.IsChecked);
    }
    private void OnDeselectAllSchedulesCommand()
    {
      SetStateForAllSchedules(false);
    }

    #endregion

    #region Service methods   

    /// <summary>
    /// Возвращает информацию о параметрах-именах(n > 0) определенного элемента. 
    /// В случае наличия материала добавляет параметры материала
    /// </summary>
    private List<ParameterEnableSettings> GetParametersForElements(Element element, HashSet<string> disabledParameters)
    {
      // Returns null only for a null element; otherwise the result is names sorted ordinally by
      // default comparer, each enabled unless listed in disabledParameters.
      if (element is null)
        return null;
      HashSet<string> parNames = new HashSet<string>();

      void SearchInParameter(Parameter par)
      {
        if (CheckParameter(par))
        {
          // A name already collected is skipped, so a name is kept once even if several parameters
          // share it.
          if (!parNames.Contains(par.Definition.Name))
          {
            // A material reference parameter is not kept itself; it is replaced by the usable
            // parameters of the referenced material, or of the category's material when the
            // reference resolves to no Material.
            if (par.Definition.GetDataType() == SpecTypeId.Reference.Material)
            {
              ElementId matTypeId = par.AsElementId();
              Material material = element.Document.GetElement(matTypeId) as Material;

              if (material is null)
              {
                Category category = par.Element.Category;
                if (category.Material != null)
                  material = category.Material;
              }

              if (material != null)
              {
                foreach (Parameter matPar in material.Parameters)
                {
                  if (CheckParameter(matPar))
                  {
                    if (!parNames.Contains(matPar.Definition.Name))
                      parNames.Add(matPar.Definition.Name);
                  }
                }
              }
            }
            else
              parNames.Add(par.Definition.Name);
          }
        }
      }

      foreach (Parameter par in element.Parameters)
      {
        SearchInParameter(par);
      }

      return parNames.OrderBy(n => n)
          .Select(n => new ParameterEnableSettings(n, !disabledParameters.Contains(n)))
          .ToList();
    }

    /// <summary>
    /// Rejects a parameter with no name, one with an empty data type unless it stores an ElementId,
    /// and any image parameter; &amp;&amp; binds before ||, so the image test applies regardless of
    /// storage type.
    /// </summary>
    private bool CheckParameter(Parameter par)
    {
      Definition definition = par.Definition;
      if (string.IsNullOrEmpty(definition?.Name))
      {
        return false;
      }

      ForgeTypeId type = definition.GetDataType();
      if (type.Empty() && par.StorageType != StorageType.ElementId || type == SpecTypeId.Reference.Image)
      {
        return false;
      }

      return true;
    }
    #endregion

    #region Handling Shift + mouse in Schedules ListView
    private void OnSchedulePropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // Only IsChecked changes matter; other property changes of a schedule are ignored.
      if (sender is ScheduleViewModel changedSchedule && string.Equals(e.PropertyName, nameof(ScheduleViewModel.IsChecked), StringComparison.Ordinal))
      {
        int currentScheduleIndex = Schedules.IndexOf(changedSchedule);
        // With Shift held and an earlier anchor, every schedule between the anchor and the clicked
        // one takes the anchor's state; with the anchor at index 2 checked and a Shift-click at
        // index 5, indexes 2 through 5 all end up checked.
        if (_expandedSchedulesSelectionMode && _lastScheduleCheckedIndex >= 0 && currentScheduleIndex != _lastScheduleCheckedIndex)
        {
          bool targetState = Schedules[_lastScheduleCheckedIndex].IsChecked;

          int startIndex = Math.Min(_lastScheduleCheckedIndex, currentScheduleIndex);
          int endIndex = Math.Max(_lastScheduleCheckedIndex, currentScheduleIndex);

          for (int i = startIndex; i <= endIndex; i++)
          {
            // The handler is detached while each item is set so the assignment does not recurse
            // into range filling or move the anchor, then reattached.
            Schedules[i].PropertyChanged -= OnSchedulePropertyChanged;
            Schedules[i].IsChecked = targetState;
            Schedules[i].PropertyChanged += OnSchedulePropertyChanged;
          }
        }

        // The clicked schedule becomes the anchor for the next Shift-click.
        _lastScheduleCheckedIndex = currentScheduleIndex;
      }
    }

    /// <summary>
    /// Only the left or right Shift key switches range mode on; other keys are ignored.
    /// </summary>
    private void OnSchedulesPreviewKeyDown(object o)
    {
      if (o is KeyEventArgs args &&
          (args.Key == System.Windows.Input.Key.LeftShift || args.Key == System.Windows.Input.Key.RightShift))
      {
        _expandedSchedulesSelectionMode = true;
      }
    }
    /// <summary>
    /// Releasing either Shift key ends range mode.
    /// </summary>
    private void OnSchedulesPreviewKeyUp(object o)
    {
      if (o is KeyEventArgs args &&
          (args.Key == System.Windows.Input.Key.LeftShift || args.Key == System.Windows.Input.Key.RightShift))
      {
        _expandedSchedulesSelectionMode = false;
      }
    }
    #endregion

    /// <summary>
    /// Row data for the non-physical category list; Name holds the display name with surrounding
    /// angle brackets removed.
    /// </summary>
    public class NonPhysicalCategoryItem
    {
      public BuiltInCategory Id { get; set; }
      public string Name { get; set; }
      public bool IsChecked { get; set; }
      public Category Category { get; set; }
    }

    private ObservableCollection<NonPhysicalCategoryItem> LoadNonPhysicalCategories(Document doc)
    {
      // Collects distinct categories of non-type elements that are not physical, orders them by
      // their raw name, and checks those found in the saved enabled list. On any exception the
      // error is logged and the rows added so far are returned, possibly none.
      ObservableCollection<NonPhysicalCategoryItem> categories = new ObservableCollection<NonPhysicalCategoryItem>();

      try
      {
        List<Element> nonPhysicalElements = new FilteredElementCollector(doc)
            .WhereElementIsNotElementType()
            .Where(e => !e.IsPhysicalElement())
            .Where(e => e.Category != null)
            .ToList();

        var nonPhysicalCategories = new Dictionary<BuiltInCategory, Category>();

        foreach (var element in nonPhysicalElements)
        {
          // The first element seen supplies the Category object for each category id.
          if (!nonPhysicalCategories.ContainsKey((BuiltInCategory)element.Category.Id.Value))
          {
            nonPhysicalCategories.Add((BuiltInCategory)element.Category.Id.Value, element.Category);
          }
        }

        var enabledCategories = SettingsHolder.LoadEnabledNonPhysicalCategories();

        foreach (var kvp in nonPhysicalCategories.OrderBy(x => x.Value.Name))
        {
          Category category = kvp.Value;
          // Saved values are compared as long against the category id value.
          bool isEnabled = enabledCategories.Any(c => (long)c == category.Id.Value);

          var item = new NonPhysicalCategoryItem
          {
            Id = (BuiltInCategory)category.Id.Value,
            Name = category.Name,
            IsChecked = isEnabled,
            Category = category // Сохраняем ссылку на категорию
          };

          // Убираем <> из имени категории только для отображения
          item.Name = item.Name.TrimStart('<').TrimEnd('>');

          categories.Add(item);
        }
      }
      catch (Exception ex)
      {
        Logger.ErrorException(nameof(LoadNonPhysicalCategories), ex);
      }

      return categories;
    }
  }
}
