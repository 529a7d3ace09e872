/*
 * Drives a Revit classification dialog: it reads a tab-separated classifier file into a tree of
 * classification items, lists the classification values already stored on the selected elements,
 * and preselects the matching tree item. The constructor collects the elements' distinct parameter
 * values first, then sets Classificator, whose setter runs UpdateClassification; that method
 * rebuilds Categories, Items and RevitElementsClassification together. Category and name filter
 * changes walk Items through ApplyFilter, and selection changes arrive from the tree items'
 * SelectedItemChanged events into SelectedItem, which drives CanApplySelectedItem. Picking a file
 * clears Items before resetting the filters, then rebuilds everything.
 */
using Autodesk.Revit.DB;
using Valbevel.CommonUI.Mvvm;
using Valbevel.RalraVia.RevitExtensions;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;

namespace Valbevel.RalraVia.ViewModels
{
	public class ClassificationWindowViewModel : ObservableObject
	{
		#region Private fields
		private const string AllCategoriesName = "Все категории";
		private const string NoClassificationName = "набор не задан";

		/// <summary>
		/// Distinct, sorted parameter values read once from the selected elements in the
		/// constructor; an element without the parameter contributes an empty string.
		/// </summary>
		private readonly List<string> _revitElementClassificationKeys;
		private Categories _revitCategories;
		private string _classificator;
		private List<string> _revitElementsClassification;
		private string _selectedRevitElementsClassification;
		private ObservableCollection<string> _categories;
		private string _selectedCategory;
		private string _nameFilter;
		private ObservableCollection<ClassificationItemViewModel> _items;
		private ClassificationItemViewModel _selectedItem;
		#endregion

		#region Constructors
		public ClassificationWindowViewModel(IEnumerable<Element> selectedElements, string classificatorPath)
		{
			// Counting enumerates the sequence; an empty selection is rejected here because
			// First() below would throw and there would be nothing to classify.
			RevitElementsCount = selectedElements.Count();
			if (RevitElementsCount == 0)
				throw new ArgumentException(@"Необходимо выбрать элементы для классификации", nameof(selectedElements));
			var document = selectedElements.First().Document;
			_revitCategories = document.Settings.Categories;
			// Must run before Classificator is assigned, because its setter builds the tree and
			// UpdateClassificationItems reads these keys.
			_revitElementClassificationKeys = GetClassificatorValuesFromElements(selectedElements);

			// The setter triggers UpdateClassification, so the tree is built during construction;
			// a path to a missing file yields only the no-set entry, while a null path leaves the
			// setter early and builds no tree.
			Classificator = classificatorPath;

			SelectClassificatorCommand = new RelayCommand(o => OnSelectClassificatorCommand());
			ClearFilterCommand = new RelayCommand(o => OnClearFilterCommand(), o => CanClearFilterCommand());
		}
		#endregion

		#region Public properties
		/// <summary>
		/// Путь к классификатору
		/// </summary>
		public string Classificator
		{
			get => _classificator;
			set
			{
				// Assigning the same path does nothing, so a reload of the same file has to call
				// UpdateClassification directly.
				if (_classificator == value)
					return;
				_classificator = value;
				OnPropertyChanged();
				UpdateClassification();
			}
		}

		/// <summary>
		/// Количество элементов revit для классификации
		/// </summary>
		public int RevitElementsCount { get; private set; } = 0;

		/// <summary>
		/// Классификация элементов revit
		/// </summary>
		public List<string> RevitElementsClassification
		{
			get => _revitElementsClassification;
			set => Set(ref _revitElementsClassification, value);
		}

		/// <summary>
		/// Выбранная классификация элементов revit
		/// </summary>
		public string SelectedRevitElementsClassification
		{
			get => _selectedRevitElementsClassification;
			set => Set(ref _selectedRevitElementsClassification, value);
		}

		/// <summary>
		/// Возможные значения категории классификации
		/// </summary>
		public ObservableCollection<string> Categories
		{
			get => _categories;
			set => Set(ref _categories, value);
		}

		/// <summary>
		/// Выбранная категория классификации
		/// </summary>
		public string SelectedCategory
		{
			get => _selectedCategory;
			set
			{
				// Set returns true only when the value changed, so refiltering happens once per
				// real change.
				if (Set(ref _selectedCategory, value))
					ApplyFilter();
			}
		}

		/// <summary>
		/// Фильтр по названию классификации
		/// </summary>
		public string NameFilter
		{
			get => _nameFilter;
			set
			{
				if (Set(ref _nameFilter, value))
					ApplyFilter();
			}
		}

		private void ApplyFilter()
		{
			if (Items == null)
				return;
			// The all-categories entry is passed on as an empty category string rather than its
			// display text.
			var selectedCategory = SelectedCategory == AllCategoriesName ? string.Empty : SelectedCategory;
			foreach (var classificationItem in Items)
			{
				// The no-set entry is skipped, so no category or name filter is ever applied to
				// it.
				if (classificationItem.Model.Name == NoClassificationName)
					continue;
				classificationItem.CheckVisibility(NameFilter, selectedCategory);
			}
		}

		/// <summary>
		/// Команда выбора классификатора
		/// </summary>
		public ICommand SelectClassificatorCommand { get; }

		private void OnSelectClassificatorCommand()
		{
			var openFileDialog = new OpenFileDialog
			{
				InitialDirectory = Path.GetDirectoryName(Classificator),
				Filter = @"Файлы наборов норм (*.txt)|*.txt"
			};
			// ShowDialog returns a nullable bool; anything but true, such as cancel or closing,
			// leaves the current state untouched.
			if (openFileDialog.ShowDialog() != true)
				return;

			// Items is cleared first so that resetting the category and name filter does not walk
			// the old tree; the tree is then rebuilt, also when the same file is picked again.
			Items = null;
			// With Items null, this and the next assignment reach ApplyFilter, which returns at
			// once.
			SelectedCategory = Categories.FirstOrDefault();
			NameFilter = string.Empty;
			if (Classificator == openFileDialog.FileName)
				UpdateClassification();
			else
				Classificator = openFileDialog.FileName;
		}

		/// <summary>
		/// Команда сброса фильтра поиска классификации
		/// </summary>
		public ICommand ClearFilterCommand { get; }
		private void OnClearFilterCommand()
		{
			NameFilter = string.Empty;
		}

		private bool CanClearFilterCommand()
		{
			// The clear command is enabled only while there is filter text to clear.
			return !string.IsNullOrEmpty(NameFilter);
		}

		/// <summary>
		/// Дерево элементов классификации
		/// </summary>
		public ObservableCollection<ClassificationItemViewModel> Items
		{
			get => _items;
			set => Set(ref _items, value);
		}

		/// <summary>
		/// Выбранный элемент классификации
		/// </summary>
		public ClassificationItemViewModel SelectedItem
		{
			get => _selectedItem;
			private set
			{
				// CanApplySelectedItem is computed from SelectedItem, so its change is raised
				// alongside.
				if (Set(ref _selectedItem, value))
					OnPropertyChanged(nameof(CanApplySelectedItem));
			}
		}

		/// <summary>
		/// Разрешить применить выбранную классификацию
		/// </summary>
		public bool CanApplySelectedItem => 
			SelectedItem != null && (SelectedItem.Model.Name == NoClassificationName ||!string.IsNullOrEmpty(SelectedItem.Category));
		#endregion

		#region Private properties

		/// <summary>
		/// Reads the document's classification parameter from every element and returns the
		/// distinct values, sorted. Example: values "B", missing, "A", "B" give "", "A", "B". When
		/// ParameterGuid is null or empty the list stays empty.
		/// </summary>
		private List<string> GetClassificatorValuesFromElements(IEnumerable<Element> elements)
		{
			var result = new List<string>();
			if (elements == null || !elements.Any())
				return result;
			var classificatorParams = elements.First().Document.GetClassificatorParams();
			if (!string.IsNullOrEmpty(classificatorParams.ParameterGuid))
			{
				// A malformed GUID string makes this constructor throw, and nothing in this method
				// catches it.
				var paramGuid = new Guid(classificatorParams.ParameterGuid);
				result =
					elements.Select(e => e.get_Parameter(paramGuid)?.AsString() ?? string.Empty).Distinct().OrderBy(s => s)
						.ToList();
			}
			return result;
		}

		private void UpdateClassification()
		{
			// ReadVmClassification reads the file once but returns a lazy projection, so each
			// enumeration below wraps the read items in new view models.
			var vmClassification = ReadVmClassification(Classificator);
			// Blank categories are dropped and the rest keep first-seen order, behind the
			// all-categories entry at index 0.
			var categories = new ObservableCollection<string>(
				vmClassification.Select(vm => vm.Category).Distinct().Where(cat => !string.IsNullOrWhiteSpace(cat)));
			categories.Insert(0, AllCategoriesName);
			Categories = categories;
			// Setting this runs ApplyFilter over whatever Items still holds: the previous tree, or
			// null during construction.
			SelectedCategory = categories.First();

			var classificationTree = BuildClassificationTree(vmClassification);
			// The no-set entry is inserted after sorting, so it stays first regardless of its
			// name.
			var noClassification = new ClassificationItemViewModel(new ClassificationItem() { Name = NoClassificationName }, _revitCategories);
			classificationTree.Insert(0, noClassification);
			foreach (var classification in classificationTree)
			{
				// Only top-level items are subscribed here; SelectedItem is updated from their
				// events.
				classification.SelectedItemChanged += OnSelectedItemChanged;
			}
			// Runs before Items is published, so the preselection is already in place when the
			// view receives the new tree.
			UpdateClassificationItems(classificationTree);
			Items = classificationTree;
		}



		private void OnSelectedItemChanged(object sender, ClassificationItemEventArgs e)
		{
			SelectedItem = e.SelectedItem;
		}

		/// <summary>
		/// Works out the element classification lines and the item to preselect; only a single key
		/// shared by all elements gives a candidate, and a key equal to NoClassificationName is
		/// turned into the empty string.
		/// </summary>
		private void UpdateClassificationItems(ObservableCollection<ClassificationItemViewModel> classificationTree)
		{
			// Null selects nothing; the empty key selects the "no set" entry.
			string selectedClassificationItem = null;
			if (_revitElementClassificationKeys.Count == 1)
			{
				selectedClassificationItem = _revitElementClassificationKeys.First();
				if (selectedClassificationItem == NoClassificationName)
					selectedClassificationItem = string.Empty;
			}
			// A copy, because each tree item's UpdateClassificationList receives it by reference
			// and may change or replace it.
			var elemsClass = _revitElementClassificationKeys.ToList();
			var ls = new List<string>(elemsClass.Count);
			foreach (var classificationItemViewModel in classificationTree)
			{
				classificationItemViewModel.UpdateClassificationList(ref elemsClass, ref ls);
			}
			// Keys still left after the walk get a " - ???" suffix and cancel any preselection.
			// Example: if "99" remains, the list gains "99 - ???" and no item is selected.
			if (elemsClass.Any())
			{
				foreach (var s in elemsClass)
				{
					ls.Add(s + @" - ???");
				}
				selectedClassificationItem = null;
			}
			RevitElementsClassification = ls;
			// The first line is shown as selected, or null for an empty list.
			SelectedRevitElementsClassification = RevitElementsClassification.FirstOrDefault();
			foreach (var cls in classificationTree)
			{
				// SelectItem reports success, so the walk stops at the first top-level item that
				// took the selection.
				if(cls.SelectItem(selectedClassificationItem))
					break;
			}
		}

		private IEnumerable<ClassificationItemViewModel> ReadVmClassification(string classificatorPath)
		{
			return ReadClassification(classificatorPath).Select(i => new ClassificationItemViewModel(i, _revitCategories));
		}

		/// <summary>
		/// A missing file gives an empty list; any read error is logged and also gives an empty
		/// list, discarding the items read before the failure.
		/// </summary>
		private static List<ClassificationItem> ReadClassification(string classificatorPath)
		{
			var classification = new List<ClassificationItem>();
			if (!File.Exists(classificatorPath))
				return classification;
			try
			{
				using (FileStream stream = File.OpenRead(classificatorPath))
				{
					using (StreamReader reader = new StreamReader(stream))
					{
						string line;
						while ((line = reader.ReadLine()) != null)
						{
							var item = CreateClassificationItem(line);
							if(item != null)
								classification.Add(item);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.ErrorException(nameof(ReadClassification), ex);
				return new List<ClassificationItem>();
			}
			return classification;
		}

		/// <summary>
		/// Parses one tab-separated line as id, name, level and an optional category id, trimming
		/// quotes from id and name. Example: "01", "Walls", 2, 7 gives Id 01, Name Walls, Level 2,
		/// CategoryId 7; a line with level -1 returns null because -1 is not a uint.
		/// </summary>
		private static ClassificationItem CreateClassificationItem(string classificationString)
		{
			var splittedString = classificationString.Split('\t');
			if (splittedString.Length < 3)
				return null;
			uint level;
			if (!uint.TryParse(splittedString[2], out level))
				return null;
			var item = new ClassificationItem
			{
				Id = splittedString[0].Trim('"'),
				Name = splittedString[1].Trim('"'),
				Level = level,
			};
			int catId;
			if (splittedString.Length > 3)
			{
				// An unparsable fourth field is ignored, and CategoryId keeps its default.
				if (int.TryParse(splittedString[3], out catId))
					item.CategoryId = catId;
			}
			return item;
		}

		/// <summary>
		/// Turns a flat, depth-ordered list into a tree, recursively: the first item takes the
		/// following run of deeper items as its children, and the rest become its siblings; each
		/// level is sorted by Name. Example: A level 1, B level 2, C level 3, D level 1 give A with
		/// child B, B with child C, and D beside A.
		/// </summary>
		private static ObservableCollection<ClassificationItemViewModel> BuildClassificationTree(IEnumerable<ClassificationItemViewModel> vmFlatCollection)
		{
			var children = new List<ClassificationItemViewModel>();

			var vmItem = vmFlatCollection.FirstOrDefault();

			if (vmItem != null)
			{
				children.Add(vmItem);

				vmFlatCollection = vmFlatCollection.Skip(1);

				var topLevel = vmItem.Level;
				// TakeWhile and SkipWhile split on the same condition, so every later item lands
				// either under vmItem or after it.
				var childVmItems = vmFlatCollection.TakeWhile(vm => vm.Level > topLevel);
				vmItem.Children = BuildClassificationTree(childVmItems);

				vmFlatCollection = vmFlatCollection.SkipWhile(vm => vm.Level > topLevel);
				var tail = BuildClassificationTree(vmFlatCollection);
				children.AddRange(tail);
			}
			return new ObservableCollection<ClassificationItemViewModel>(children.OrderBy(vm => vm.Name));
		}

		#endregion
	}
}
