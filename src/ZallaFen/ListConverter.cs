using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;

namespace ZallaFen
{
    /// <summary>
    /// Shows a list in a PropertyGrid as "N items", expandable into its items
    /// </summary>
    public class ListConverter : TypeConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            IList lstX = value as IList;
            if (destinationType == typeof(string) && lstX != null)
            {
                return lstX.Count + " items";
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override bool GetPropertiesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context, object value, Attribute[] attributes)
        {
            PropertyDescriptorCollection pdcReturn = new PropertyDescriptorCollection(null);
            IList lstX = value as IList;
            for (int i = 0; lstX != null && i < lstX.Count; i++)
            {
                pdcReturn.Add(new ItemDescriptor(lstX, i));
            }
            return pdcReturn;
        }

        private class ItemDescriptor : PropertyDescriptor
        {
            private readonly IList _list;
            private readonly int _index;

            public ItemDescriptor(IList list, int index) : base("[" + index + "]", new Attribute[] { new TypeConverterAttribute(typeof(ExpandableObjectConverter)) })
            {
                _list = list;
                _index = index;
            }

            public override Type ComponentType { get { return _list.GetType(); } }
            public override bool IsReadOnly { get { return true; } }
            public override Type PropertyType { get { return _list[_index] == null ? typeof(object) : _list[_index].GetType(); } }
            public override bool CanResetValue(object component) { return false; }
            public override object GetValue(object component) { return _list[_index]; }
            public override void ResetValue(object component) { }
            public override void SetValue(object component, object value) { }
            public override bool ShouldSerializeValue(object component) { return false; }
        }
    }
}
