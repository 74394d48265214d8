/*
 * Edits a single value or an array of values of a chosen type in a DataGrid by mirroring each
 * item's public properties as string columns of a DataTable. Setting ItemType resets the table and
 * picks either array mode (the element type of an array type) or single mode. SetItems and SetItem
 * then load values and rebuild the table. Cell edits write converted text back into the item at
 * the same row index and column position. Row deletions rebuild every item from the table rows,
 * and each change raises ItemsChanged with the non-empty items. Strings are wrapped in
 * StringEditObject so they get an editable TextValue column, and in array mode a blank trailing
 * row is kept for typing the next item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Reflection;
using System.ComponentModel;
using System.Data;

namespace UBIK.Interface.Module.SAP.Designers
{
    /// <summary>
    /// Interaction logic for CmpParameterEditor.xaml
    /// </summary>
    public partial class CmpParameterEditor : UserControl
    {

        public delegate void ItemsChangedHandler(object o, ItemsChangedEventArgs e);

        /// <summary>
        /// Raised after Clear, SetItems, SetItem, every cell edit end and every row deletion, each
        /// time with a freshly built Items array.
        /// </summary>
        public event ItemsChangedHandler ItemsChanged;

        /// <summary>
        /// After ItemType is set this holds the element type for array types and StringEditObject
        /// in place of string; its property order defines the column order.
        /// </summary>
        Type m_itemType;

        /// <summary>
        /// True keeps a blank row at the end for new entries; false edits one value.
        /// </summary>
        bool m_arrayMode = true;

        /// <summary>
        /// Grid source whose rows stay parallel to InternalItems by index; several methods rely on
        /// row i matching item i.
        /// </summary>
        DataTable m_dataTable = new DataTable();

        BindingList<object> m_items = new BindingList<object>();

        public CmpParameterEditor()
        {
            InitializeComponent();

            // A row deleted in the grid leaves this table first, and the handler then rebuilds the
            // item list from the remaining rows.
            m_dataTable.RowDeleted += new DataRowChangeEventHandler(dataTable_RowDeleted);
            // New rows come only from addNewRow, which adds to the table and the item list
            // together.
            dataGrid.CanUserAddRows = false;
            // Sorting or reordering would break the positional mapping in CellEditEnding, where
            // DisplayIndex selects the property and the row index selects the item.
            dataGrid.CanUserSortColumns = false;
            dataGrid.CanUserReorderColumns = false;
            dataGrid.CanUserDeleteRows = true;
        }

        /// <summary>
        /// Skips items whose properties all format blank and unwraps StringEditObject to its text,
        /// so [StringEditObject("a"), StringEditObject(null)] yields ["a"]. A new array is built on
        /// every read.
        /// </summary>
        public object[] Items
        {
            get
            {
                List<object> results = new List<object>();
                foreach (object o in InternalItems)
                {
                    if (!isItemEmpty(o))
                    {
                        if (o is StringEditObject)
                        {
                            results.Add((o as StringEditObject).TextValue);
                        }
                        else
                        {
                            results.Add(o);
                        }
                    }
                }
                return results.ToArray();
            }
        }

        /// <summary>
        /// Non-null only in single mode with exactly one non-empty item; an empty single value also
        /// gives null.
        /// </summary>
        public object Item
        {
            get
            {
                if (!m_arrayMode && Items.Length == 1)
                    return Items[0];

                return null;
            }
        }

        /// <summary>
        /// Array mode renders all non-empty items as one array expression; single mode renders
        /// Item, which can be null.
        /// </summary>
        public string VBExpression
        {
            get
            {
                if (m_arrayMode)
                    return Utilities.ToVBExpression(Items);
                else
                    return Utilities.ToVBExpression(Item);
            }
        }

        public Type ItemType
        {
            get { return m_itemType; }
            set
            {
                // Reset drops the previous type's columns and rows, and rebinding the view makes
                // the grid pick up the new column set.
                m_dataTable.Reset();
                dataGrid.ItemsSource = m_dataTable.AsDataView();
                // Clear raises ItemsChanged with an empty array before the new type is in place.
                Clear();
                m_itemType = value;
                // For example, typeof(string[]) gives array mode with StringEditObject items,
                // while typeof(int) gives single mode.
                m_arrayMode = (value != null && value.IsArray);
                if (m_arrayMode)
                    m_itemType = m_itemType.GetElementType();
                
                if (m_itemType == typeof(string))
                {
                    m_itemType = typeof(StringEditObject);
                }

                buildDataTable();
            }
        }
                
        /// <summary>
        /// Retrieves the Items with empty items
        /// </summary>
        private BindingList<object> InternalItems
        {
            // Unlike Items, this list keeps blank entries, including the trailing entry row.
            get { return m_items; }
            set { m_items = value; }
        }

        /// <summary>
        /// Create an item of the Item Type
        /// </summary>
        /// <returns></returns>
        private object createItem(DataRow dr = null)
        {
            // The item type needs a public parameterless constructor. Row cells are assigned to
            // properties by position, converted to the property's type, and blank text becomes
            // null. Any failure is swallowed and the partly filled item is returned.
            object result = Activator.CreateInstance(m_itemType);
            try
            {
                if (dr != null)
                {
                    var propertyList = m_itemType.GetProperties();
                    // The index walks properties in step with the row's cells, which works because
                    // columns were created from the same GetProperties order.
                    int i = 0;
                    foreach (object o in dr.ItemArray)
                    {
                        if (o is string && string.IsNullOrWhiteSpace(o as string))
                            propertyList[i++].SetValue(result, null, null);
                        else
                        {
                            PropertyInfo property = propertyList[i++];
                            property.SetValue(result, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromString(o as string), null);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Appends a default-constructed item to both the table and the list, so their indexes stay
        /// aligned.
        /// </summary>
        private void addNewRow()
        {
            object empty = createItem();

            m_dataTable.Rows.Add(getPropertyValues(empty));
            InternalItems.Add(empty);
        }

        /// <summary>
        /// Empties only the item list; table rows are left for the caller to rebuild or reset.
        /// </summary>
        public void Clear()
        {
            InternalItems.Clear();
            if (ItemsChanged != null)
                ItemsChanged(this, new ItemsChangedEventArgs(Items));
        }

        /// <summary>
        /// An empty array returns at once with no event. The type comes from the first element
        /// only, so ItemType enters single mode and m_arrayMode is forced back to true before
        /// rebuilding. For example, ["a","b"] gives a TextValue column with two rows plus a blank
        /// row.
        /// </summary>
        public void SetItems(object[] objs)
        {
            if (objs.Length == 0)
                return;

            // Setting ItemType here also clears the items and raises ItemsChanged once before the
            // values are loaded.
            ItemType = objs[0].GetType();

            InternalItems.Clear();
            foreach (var obj in objs)
            {
                if (obj is string)
                    InternalItems.Add(new StringEditObject(obj as string));
                else
                    InternalItems.Add(obj);  
            }

            m_arrayMode = true; // fix type (see below)
            buildDataTable();
            if (ItemsChanged != null)
                ItemsChanged(this, new ItemsChangedEventArgs(Items));
        }

        /// <summary>
        /// Adds a non array type editor
        /// </summary>
        /// <param name="obj"></param>
        public void SetItem(object obj)
        {
            // If obj is an array, ItemType would choose array mode, so the mode is forced to
            // single below; a single loaded item gets no extra blank row.
            ItemType = obj.GetType();
            InternalItems.Clear();
            if (obj is string)
                InternalItems.Add(new StringEditObject(obj as string));
            else
                InternalItems.Add(obj);

            m_arrayMode = false;    // Fix it after m_ItemType assignement (see above)
            buildDataTable();
            if (ItemsChanged != null)
                ItemsChanged(this, new ItemsChangedEventArgs(Items));
        }

        /// <summary>
        /// Construct the DataTable from the Items
        /// </summary>
        private void buildDataTable()
        {
            // Rebuilds columns from property names and one row per item, formatted by ToString
            // with null as "". A blank row is added in array mode, or in single mode when there is
            // no item, so there is always something to type into.
            m_dataTable.Rows.Clear();
            m_dataTable.Columns.Clear();

            foreach (var name in getPropertyNames())
                m_dataTable.Columns.Add(name);
            
            foreach (object obj in InternalItems)
                m_dataTable.Rows.Add(getPropertyValues(obj));

            if (m_arrayMode || InternalItems.Count == 0)
                addNewRow();
        }

        private string[] getPropertyNames()
        {
            List<string> result = new List<string>();
            if (m_itemType != null)
            {
                foreach (var info in m_itemType.GetProperties())
                {
                    result.Add(info.Name);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Returns the values in property order and is used both to fill rows and to test
        /// emptiness.
        /// </summary>
        private string[] getPropertyValues(object obj)
        {
            List<string> result = new List<string>();

            if (m_itemType != null)
            {
                foreach (var info in m_itemType.GetProperties())
                {
                    object value = info.GetValue(obj, null);
                    result.Add(value == null ? "" : value.ToString());
                }
            }
            
            return result.ToArray();
        }

        /// <summary>
        /// The loop only ANDs in blank checks, so an item with no properties counts as empty.
        /// </summary>
        private bool isItemEmpty(object obj)
        {
            bool result = true;
            foreach (string s in getPropertyValues(obj))
            {
                result &= string.IsNullOrWhiteSpace(s);
            }

            return result;
        }

        /// <summary>
        /// Applies the same all-blank test to the item at a list index rather than to an object.
        /// </summary>
        private bool isRowEmpty(int index)
        {
            bool result = true;
            foreach (var s in getPropertyValues(InternalItems[index]))
            {
                result &= string.IsNullOrWhiteSpace(s);
            }

            return result;
        }

        #region Event Handler

        /// <summary>
        /// The editing element is taken to be a TextBox. Blank text stores null, other text is
        /// converted to the property type, and the target is the property at the column's display
        /// index on the item at the row's index.
        /// </summary>
        private void dataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Cancel)
            {
                string value = (e.EditingElement as System.Windows.Controls.TextBox).Text;
                value = string.IsNullOrWhiteSpace(value) ? null : value;

                PropertyInfo property = m_itemType.GetProperties()[e.Column.DisplayIndex];
                try
                {
                    property.SetValue(this.InternalItems[e.Row.GetIndex()], value == null ? null : TypeDescriptor.GetConverter(property.PropertyType).ConvertFromString(value), null);
                }
                catch (Exception)
                {
                    // Text that does not convert to the property's type keeps the cell in edit mode.
                    e.Cancel = true;
                }

                // With three items, finishing an edit on row index 2 gives 2+1==3. If that row now
                // has a value, a fresh blank row is appended so the grid can grow.
                if (e.Row.GetIndex() + 1 == this.InternalItems.Count && !isRowEmpty(e.Row.GetIndex()) && m_arrayMode)
                {
                    addNewRow();
                }
            }

            // Raised even when the edit was cancelled, so listeners see the current Items after
            // every edit attempt.
            if (ItemsChanged != null)
                ItemsChanged(this, new ItemsChangedEventArgs(Items));
        }

        /// <summary>
        /// After a deletion the table is treated as the source of truth for the items.
        /// </summary>
        private void dataTable_RowDeleted(object sender, DataRowChangeEventArgs e)
        {
            refreshItems();
            if (ItemsChanged != null)
                ItemsChanged(this, new ItemsChangedEventArgs(Items));
        }

        #endregion

        /// <summary>
        /// Clear raises its own ItemsChanged, and then each remaining row is turned back into an
        /// item through createItem. A blank row is re-added only when no rows remain.
        /// </summary>
        private void refreshItems()
        {
            Clear();
            foreach (DataRow dr in m_dataTable.Rows)
                InternalItems.Add(createItem(dr));

            if (InternalItems.Count == 0)
                addNewRow();
        }

        /// <summary>
        /// Gives a string a single writable property so it fits the property-per-column scheme;
        /// createItem needs the parameterless constructor.
        /// </summary>
        public class StringEditObject
        {
            string m_text;
            public string TextValue
            {
                get { return m_text; }
                set { m_text = value; }
            }

            public StringEditObject() { }

            public StringEditObject(string text)
            {
                m_text = text;
            }
        }

        /// <summary>
        /// Carries the Items snapshot taken when the event was raised.
        /// </summary>
        public class ItemsChangedEventArgs : EventArgs
        {
            public object[] Items;

            public ItemsChangedEventArgs(object[] items)
            {
                Items = items;
            }
        }
    }
}
