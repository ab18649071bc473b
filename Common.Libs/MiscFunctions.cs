using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Common.Libs.MiscFunctions
{
    public static class MiscExtensions
    {
        /// <summary>Calls action(item, index) for every item in order.</summary>
        public static void Each<T>(this IEnumerable<T> items, Action<T, int> action)
        {
            int i = 0;
            foreach (T item in items)
                action(item, i++);
        }

        /// <summary>Returns a new array holding arr's items followed by item.</summary>
        public static T[] AddReturn<T>(this T[] arr, T item)
        {
            T[] result = new T[arr.Length + 1];
            Array.Copy(arr, result, arr.Length);
            result[arr.Length] = item;
            return result;
        }

        /// <summary>Splits at the first occurrence of separator: one part when it is absent, else two.</summary>
        public static string[] SplitOnce(this string s, char separator)
        {
            return s.Split(new[] { separator }, 2);
        }
    }

    /// <summary>
    /// Non-generic base of the properties, so that a PropertyBag can hold properties of any type.
    /// </summary>
    public abstract class Property
    {
        public string Name { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        private bool defer;
        private string pendingName;

        protected Property(string name)
        {
            Name = name;
        }

        /// <summary>
        /// While true, changes raise nothing; setting it false raises one event if anything changed
        /// meanwhile.
        /// </summary>
        public bool DeferPropertyChanged
        {
            get { return defer; }
            set
            {
                defer = value;
                if (!defer && pendingName != null)
                {
                    string name = pendingName;
                    pendingName = null;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
                }
            }
        }

        protected void FirePropertyChanged(string propertyName)
        {
            if (defer)
                pendingName = propertyName;
            else
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class Property<T> : Property
    {
        protected T val;

        public Property(string name, T value) : base(name)
        {
            val = value;
        }

        public T Val
        {
            get { return val; }
            set { Set(value); }
        }

        public T Get()
        {
            return val;
        }

        /// <summary>Stores the value and raises PropertyChanged, also when the value is unchanged.</summary>
        public virtual void Set(T value)
        {
            val = value;
            FirePropertyChanged(Name);
        }

        /// <summary>Stores the value as given (no constraints) and raises nothing.</summary>
        public void SetWithoutEvent(T value)
        {
            val = value;
        }

        public static implicit operator T(Property<T> p)
        {
            return p.val;
        }
    }

    public class PropertyBool : Property<bool>
    {
        public PropertyBool(string name, bool value) : base(name, value)
        {
        }

        public void Toggle()
        {
            Set(!val);
        }
    }

    /// <summary>A property whose Set clamps the value into [Minimum, Maximum].</summary>
    public class PropertyConstrained<T> : Property<T> where T : IComparable<T>
    {
        public T Minimum;
        public T Maximum;

        public PropertyConstrained(string name, T value, T min, T max) : base(name, value)
        {
            Minimum = min;
            Maximum = max;
            val = Clamp(value);
        }

        public override void Set(T value)
        {
            base.Set(Clamp(value));
        }

        private T Clamp(T value)
        {
            if (value.CompareTo(Minimum) < 0)
                return Minimum;
            if (value.CompareTo(Maximum) > 0)
                return Maximum;
            return value;
        }
    }

    public class PropertyConstrainedInt : PropertyConstrained<int>
    {
        public PropertyConstrainedInt(string name, int value, int min, int max) : base(name, value, min, max)
        {
        }
    }

    public class PropertyConstrainedDouble : PropertyConstrained<double>
    {
        public PropertyConstrainedDouble(string name, double value, double min, double max) : base(name, value, min, max)
        {
        }
    }

    /// <summary>
    /// Groups properties: raises its own PropertyChanged, named after the member, whenever a member
    /// raises one. Deferring the bag holds only the bag's event; the members' handlers still run.
    /// </summary>
    public class PropertyBag : Property
    {
        public PropertyBag(params Property[] properties) : base("Property Bag")
        {
            foreach (Property p in properties)
                AddProperty(p);
        }

        public void AddProperty(Property p)
        {
            p.PropertyChanged += (sender, e) => FirePropertyChanged(e.PropertyName);
        }
    }

    public static class MiscFileIO
    {
        public static Bitmap LoadBitmapResource(string name)
        {
            using (Stream s = OpenResource(name))
            {
                // GDI+ needs the stream for the bitmap's lifetime, so keep a copy instead.
                using (var b = new Bitmap(s))
                    return new Bitmap(b);
            }
        }

        public static Icon LoadIconResource(string name)
        {
            using (Stream s = OpenResource(name))
                return new Icon(s);
        }

        /// <summary>
        /// Finds the embedded resource named name (or ending in "." + name) in the loaded assemblies,
        /// the entry assembly first, so it is found also when a test rather than the program runs.
        /// </summary>
        private static Stream OpenResource(string name)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToList();
            Assembly entry = Assembly.GetEntryAssembly();
            if (entry != null)
            {
                assemblies.Remove(entry);
                assemblies.Insert(0, entry);
            }

            foreach (Assembly a in assemblies)
            {
                string found = a.GetManifestResourceNames().FirstOrDefault(r => r == name || r.EndsWith("." + name));
                if (found != null)
                    return a.GetManifestResourceStream(found);
            }
            throw new FileNotFoundException("Embedded resource not found: " + name);
        }
    }
}
