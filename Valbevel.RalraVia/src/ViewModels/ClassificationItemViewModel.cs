/*
 * Wraps a classifier entry as a node of a bindable tree. Each node subscribes to its children's
 * SelectedItemChanged and re-raises it, so selecting any node notifies handlers on every ancestor,
 * while the arguments still name the node that was selected. SelectItem, UpdateClassificationList
 * and CheckVisibility each walk the subtree depth first: the first selects and reveals a node by
 * code, the second turns codes into display names, and the third filters nodes by search text and
 * category label.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;
using Valbevel.CommonUI.Mvvm;

namespace Valbevel.RalraVia.ViewModels
{
    public class ClassificationItemViewModel : ObservableObject
    {
        public event EventHandler<ClassificationItemEventArgs> SelectedItemChanged;

        public ClassificationItemViewModel(ClassificationItem item, Categories revitCategories)
        {
            this.Model = item;
            this._revitCategories = revitCategories;
        }

        public ClassificationItem Model { get; }

        public string Name
        {
            get
            {
                return $"{this.Model.Id} - {this.Model.Name}";
            }
        }

        public UInt32 Level
        {
            get
            {
                return this.Model.Level;
            }
        }

        private readonly Categories _revitCategories;

        private ObservableCollection<ClassificationItemViewModel> _children;
        public ObservableCollection<ClassificationItemViewModel> Children
        {
            get
            {
                return this._children;
            }
            set
            {
                // Handlers are attached only when the collection reference actually changes, so
                // assigning the same collection again does not double them.
                if (Set(ref this._children, value))
                {
                    foreach (var ci in this._children)
                    {
                        ci.SelectedItemChanged += OnChildSelectedItemChanged;
                    }
                }
            }
        }

        private void OnChildSelectedItemChanged(object sender, ClassificationItemEventArgs e)
        {
            // The event is re-raised with this node as sender but with the original arguments, so
            // SelectedItem stays the node that was actually selected.
            this.SelectedItemChanged?.Invoke(this, e);
        }

        public string Category
        {
            get
            {
                // The stored number is narrowed to int for the enum check; a number that names no
                // BuiltInCategory gives an empty label.
                if (Enum.IsDefined(typeof(BuiltInCategory), (int)this.Model.CategoryId))
                {
                    var category = (BuiltInCategory)this.Model.CategoryId;

                    try
                    {
                        // Tries the localized label first, then the category object in the
                        // document's category set, and finally the raw enum name, so any defined
                        // value yields some text.
                        return LabelUtils.GetLabelFor(category);
                    }
                    catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                    {
                    }

                    try
                    {
                        Category cat = this._revitCategories[category];
                        if (cat != null)
                        {
                            return cat.Name;
                        }
                    }
                    catch
                    {
                    }

                    return category.ToString();
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        private bool _isSelected = false;

        public bool IsSelected
        {
            get { return this._isSelected; }
            set
            {
                Set(ref this._isSelected, value);

                // Raised on every assignment of true, even when the node was already selected;
                // assigning false raises nothing.
                if (value is true)
                {
                    this.SelectedItemChanged?.Invoke(this, new ClassificationItemEventArgs(this));
                }
            }
        }

        private bool _isExpanded;

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set { Set(ref _isExpanded, value); }
        }

        public bool SelectItem(string sKey)
        {
            if (this.Model.Id == sKey)
            {
                this.IsSelected = true;
                return true;
            }

            if (this.Children is not null)
            {
                foreach (var item in this.Children)
                {
                    // Stops at the first match in depth-first order. Each ancestor on the path
                    // expands itself as the recursion unwinds, so the selected node becomes
                    // visible.
                    if (item.SelectItem(sKey))
                    {
                        this.IsExpanded = true;
                        return true;
                    }
                }
            }
            return false;

        }

        /// <summary>
        /// Рекурсивный проход по классификаторам
        /// </summary>
        /// <param name="keyListIn">keyListIn - список всех классификаторов</param>
        /// <param name="keyListOut">keyListOut - список найденных классификаторов</param>
        public void UpdateClassificationList(ref List<string> keyListIn, ref List<string> keyListOut)
        {
            // A found code is removed from the input, so it is reported only once even if several
            // nodes share it, and what remains in keyListIn afterwards are codes that no visited
            // node matched. Example: input {A, B} with A at this node gives output {"A - name"}
            // and input {B}.
            var index = keyListIn.FindIndex(s => s == this.Model.Id);
            if (index >= 0)
            {
                keyListOut.Add(this.Name);
                keyListIn.RemoveAt(index);
            }

            // Once every code has been matched, the descent stops and the rest of this subtree is
            // skipped.
            if (this._children is null || !keyListIn.Any())
            {
                return;
            }

            foreach (var item in this._children)
            {
                item.UpdateClassificationList(ref keyListIn, ref keyListOut);
            }

        }

        private bool _visibleChildOrSelf = true;
        public bool VisibleChildOrSelf
        {
            get
            {
                return this._visibleChildOrSelf;
            }
            set
            {
                Set(ref this._visibleChildOrSelf, value);
            }
        }

        private bool _visibleSelf = true;
        public bool VisibleSelf
        {
            get
            {
                return this._visibleSelf;
            }
            set
            {
                Set(ref this._visibleSelf, value);
            }
        }

        public void CheckVisibility(string searchText, string categoryName)
        {
            this.VisibleSelf = IsVisibleItem(searchText, categoryName);
            this.VisibleChildOrSelf = this.VisibleSelf;

            if (this._children is null)
            {
                return;
            }

            foreach (var item in this._children)
            {
                // Each child is evaluated before its result is merged, so a parent's
                // VisibleChildOrSelf is true when the parent or any descendant matches, and every
                // node in the subtree gets fresh flags.
                item.CheckVisibility(searchText, categoryName);
                this.VisibleChildOrSelf |= item.VisibleChildOrSelf;
            }
        }

        /// <summary>
        /// When both filters are empty the node is shown. A category alone needs an exact match
        /// with Category, and text alone needs Name to contain it. When both are given, the
        /// category must match and Name must contain the text. Text matching ignores case under the
        /// current culture, so "wall" matches "21 - Walls".
        /// </summary>
        private bool IsVisibleItem(string searchText, string categoryName)
        {
            bool nullSearchText = string.IsNullOrEmpty(searchText);
            bool nullCategoryName = string.IsNullOrEmpty(categoryName);

            if (nullSearchText && nullCategoryName)
            {
                return true;
            }

            if (nullSearchText && !nullCategoryName)
            {
                return categoryName == this.Category;
            }

            if (!nullSearchText && nullCategoryName)
            { 
                if (string.IsNullOrEmpty(this.Name))
                {
                    return false;
                }
            }
            else
            {
                if (categoryName != this.Category)
                {
                    return false;
                }
            }

            return this.Name.IndexOf(searchText, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }
    }
}
