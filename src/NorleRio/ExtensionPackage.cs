/*
 * Holds small generic containers that pair a key with two or three values, an XML round trip for
 * the two-value dictionary, a subset check for dictionaries, and file helpers.
 * DualValueDictionary.SerializeObject copies each entry into a TripleValues of key, first value
 * and second value, then hands the list to XmlSerializer. DeserializeObject reads such a list back
 * into a new DualList. The myFile helpers catch exceptions from the File calls and report trouble
 * as false, null or an empty name.
 */
namespace NorleRio
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml.Serialization;

    /// <summary>
    /// Each key maps to one TripleValues holder, and the four-argument Add builds that holder for
    /// the caller. Dictionary.Add throws ArgumentException on a key already present, so existing
    /// entries are never replaced.
    /// </summary>
    public class TripleValueDictionary<Tkey, V1, V2, V3> : Dictionary<Tkey, TripleValues<V1, V2, V3>>
    {
        public void Add(Tkey key, V1 value1, V2 value2, V3 value3)
        {
            base.Add(key, new TripleValues<V1, V2, V3>(value1, value2, value3));
        }
    }

    public class TripleList<Tkey, V1, V2, V3> : TripleValueDictionary<Tkey, V1, V2, V3>
    {
        
    }

    public class DualValueDictionary<Tkey, V1, V2> : Dictionary<Tkey, DualValues<V1, V2>>
    {
        public void Add(Tkey key, V1 value1, V2 value2)
        {
            base.Add(key, new DualValues<V1, V2>(value1, value2));
        }

        /// <summary>
        /// Writes each entry as key|value1|value2 and joins the entries with '^'. For example, keys
        /// 1 and 2 holding (a,b) and (c,d) give "1|a|b^2|c|d", and an empty dictionary gives an
        /// empty string. Every value must be non-null, since ToString is called on it.
        /// </summary>
        public override string ToString()
        {
            string str = string.Empty;
            foreach (Tkey key in base.Keys)
            {
                str = str + key.ToString() + "|" + base[key].Value1.ToString() + "|" + base[key].Value2.ToString() + "^";
            }
            // The loop leaves a '^' after the last entry, and Trim removes '^' from both ends of
            // the whole string.
            return str.Trim(new char[] { '^' });
        }

        public string SerializeObject()
        {
            // XmlSerializer does not handle types that implement IDictionary, so the entries are
            // flattened into a list. Each item carries the key in Value1 and the two values in
            // Value2 and Value3.
            List<TripleValues<Tkey, V1, V2>> list = new List<TripleValues<Tkey, V1, V2>>();
            foreach (Tkey key in base.Keys)
            {
                list.Add(new TripleValues<Tkey, V1, V2>(key, base[key].Value1, base[key].Value2));
            }
            return this.SerializeObject(list, typeof(List<TripleValues<Tkey, V1, V2>>));
        }

        /// <summary>
        /// Builds and returns a new DualList from XML in the form SerializeObject produces; the
        /// instance it is called on is left unchanged.
        /// </summary>
        public DualList<Tkey, V1, V2> DeserializeObject(string xmlString)
        {
            DualList<Tkey, V1, V2> list = new DualList<Tkey, V1, V2>();
            // Invalid XML throws the serializer's error.
            List<TripleValues<Tkey, V1, V2>> entries = (List<TripleValues<Tkey, V1, V2>>)this.DeserializeObject(xmlString, typeof(List<TripleValues<Tkey, V1, V2>>));
            foreach (TripleValues<Tkey, V1, V2> values in entries)
            {
                // When the XML lists a key more than once, the first occurrence wins, and later
                // ones are skipped instead of making Add throw.
                if (!list.ContainsKey(values.Value1))
                {
                    list.Add(values.Value1, values.Value2, values.Value3);
                }
            }
            return list;
        }

        private object DeserializeObject(string xmlString, Type objType)
        {
            object obj = null;
            StringReader reader = new StringReader(xmlString);
            try
            {
                XmlSerializer serializer = new XmlSerializer(objType);
                obj = serializer.Deserialize(reader);
            }
            finally
            {
                // Closing in finally releases the reader even when Deserialize throws.
                reader.Close();
            }
            return obj;
        }

        private string SerializeObject(object obj, Type objType)
        {
            string str = string.Empty;
            StringWriter writer = new StringWriter();
            try
            {
                XmlSerializer serializer = new XmlSerializer(objType);
                XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
                // Mapping the empty prefix to the empty namespace keeps XmlSerializer from adding
                // the default xsi and xsd declarations to the root element.
                namespaces.Add("", "");
                serializer.Serialize(writer, obj, namespaces);
                // Any serializer error is thrown, so no empty text stands in for the data.
                str = writer.ToString();
            }
            finally
            {
                writer.Close();
            }
            return str;
        }
    }

    /// <summary>
    /// Orders pairs of doubles by Value1, and by Value2 only when the Value1 values are equal. For
    /// example, (1,5) against (1,3) compares 5 with 3 and returns a positive number, so (1,3) sorts
    /// first.
    /// </summary>
    internal class DualListComparer : IComparer<DualValues<double, double>>
    {
        public int Compare(DualValues<double, double> x, DualValues<double, double> y)
        {
            double a = x.Value1;
            double b = y.Value1;
            if (a == b)
            {
                a = x.Value2;
                b = y.Value2;
            }
            return a.CompareTo(b);
        }
    }

    public class DualList<Tkey, V1, V2> : DualValueDictionary<Tkey, V1, V2>
    {

    }

    /// <summary>
    /// This mutable pair has no parameterless constructor, so XmlSerializer cannot create it, and
    /// the XML form of DualValueDictionary uses TripleValues instead.
    /// </summary>
    public class DualValues<V1, V2>
    {
        private V1 value1;
        private V2 value2;
        
        public DualValues(V1 v1, V2 v2)
        {
            this.value1 = v1;
            this.value2 = v2;
        }
        public V1 Value1
        {
            get
            {
                return this.value1;
            }
            set
            {
                this.value1 = value;
            }
        }

        public V2 Value2
        {
            get
            {
                return this.value2;
            }
            set
            {
                this.value2 = value;
            }
        }
    }

    public class TripleValues<V1, V2, V3>
    {
        private V1 value1;
        private V2 value2;
        private V3 value3;
        /// <summary>
        /// XmlSerializer needs this public parameterless constructor to create each item before it
        /// sets Value1 to Value3.
        /// </summary>
        public TripleValues()
        {
        }

        public TripleValues(V1 v1, V2 v2, V3 v3)
        {
            this.value1 = v1;
            this.value2 = v2;
            this.value3 = v3;
        }
        public V1 Value1
        {
            get
            {
                return this.value1;
            }
            set
            {
                this.value1 = value;
            }
        }

        public V2 Value2
        {
            get
            {
                return this.value2;
            }
            set
            {
                this.value2 = value;
            }
        }

        public V3 Value3
        {
            get
            {
                return this.value3;
            }
            set
            {
                this.value3 = value;
            }
        }
    }

    public static class myExt
    {
        /// <summary>
        /// Returns true when first holds an equal value, under the default equality comparer, for
        /// every key in Keys that second contains; keys absent from second are skipped. Two
        /// references to the same dictionary, including two nulls, give true, and exactly one null
        /// gives false. For example, first {a:1, b:2}, second {a:1, c:3} and Keys [a] give true,
        /// because c is never checked.
        /// </summary>
        public static bool DictionaryContains<TKey, TValue>(this IDictionary<TKey, TValue> first, IDictionary<TKey, TValue> second, List<TKey> Keys)
        {
            if (first == second)
            {
                return true;
            }
            if ((first == null) || (second == null))
            {
                return false;
            }
            // A smaller first returns false before any key is looked at, even when Keys names none
            // of second's extra entries.
            if (first.Count < second.Count)
            {
                return false;
            }
            EqualityComparer<TValue> comparer = EqualityComparer<TValue>.Default;
            foreach (TKey key in Keys)
            {
                TValue firstValue;
                TValue secondValue;
                if (second.TryGetValue(key, out secondValue))
                {
                    if (!first.TryGetValue(key, out firstValue))
                    {
                        return false;
                    }
                    if (!comparer.Equals(secondValue, firstValue))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }

    public static class myFile
    {
        public static bool Exists(string Filename)
        {
            return Exists(Filename, false);
        }

        /// <summary>
        /// Any exception from File.Exists leaves the result false.
        /// </summary>
        public static bool Exists(string Filename, bool showMsg)
        {
            bool exists = false;
            try
            {
                exists = File.Exists(Filename);
            }
            catch
            {
            }
            return exists;
        }

        public static void Delete(string Filename)
        {
            Delete(Filename, false);
        }

        /// <summary>
        /// Every exception is swallowed, so callers cannot tell whether the delete took place.
        /// </summary>
        public static void Delete(string Filename, bool showMsg)
        {
            try
            {
                File.Delete(Filename);
            }
            catch
            {
            }
        }

        public static void Move(string fFilename, string tFilename)
        {
            Move(fFilename, tFilename, false, false);
        }

        public static string Move(string fFilename, string tFilename, bool mkUnique)
        {
            return Move(fFilename, tFilename, mkUnique, false);
        }

        /// <summary>
        /// Returns the name the file was moved to, or an empty string when the move failed. With
        /// mkUnique, _1, _2 and so on are appended to the base name until a free name is found: if
        /// out\a.txt and out\a_1.txt exist, the file goes to out\a_2.txt. The loop ends on a name
        /// that did not exist, so overwrite only takes effect when mkUnique is false.
        /// </summary>
        public static string Move(string fFilename, string tFilename, bool mkUnique, bool overwrite)
        {
            if (mkUnique)
            {
                int suffix = 1;
                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(tFilename);
                while (Exists(tFilename))
                {
                    // The base name is read once before the loop, so suffixes replace each other
                    // instead of stacking as a_1_2.
                    tFilename = string.Concat(Path.GetDirectoryName(tFilename), @"\", fileNameWithoutExtension, "_", suffix++.ToString(), Path.GetExtension(tFilename));
                }
            }
            try
            {
                if (overwrite && File.Exists(tFilename))
                {
                    File.Delete(tFilename);
                }
                // A failed move returns an empty name.
                File.Move(fFilename, tFilename);
            }
            catch
            {
                tFilename = string.Empty;
            }
            return tFilename;
        }

        /// <summary>
        /// File.Create truncates an existing file. The caller owns the returned stream and must
        /// dispose it, and it gets null when creation failed.
        /// </summary>
        public static FileStream Create(string Filename)
        {
            FileStream stream = null;
            try
            {
                stream = File.Create(Filename);
            }
            catch
            {
            }
            return stream;
        }
    }
}
