/*
 * Builds a flat, indented list of rows that describes an object graph by reflection, then renders
 * those rows as text. The constructor runs GetPropertyList once on the root. That method recurses
 * through public declared properties and List<T> items, adding one row per simple value, list or
 * nested object and raising Level by one for each nesting step. The walkPath field is shared
 * across the recursion as a stack of ancestors, and WalkTrace collects a text trace of every
 * visit. GetPropertiesInfo reads Data and sourceObject afterwards, so it depends on the
 * constructor having filled them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    public class PropertyList
    {
        /// <summary>
        ///  Объект для которого собираются данные
        /// </summary>
        public object sourceObject;

        /// <summary>
        /// Список всех данных внутри объекта <see cref="sourceObject"/>
        /// включая типы числовых и строковых данных, а также пользовательских классов
        /// </summary>
        public List<PropertyData> Data { get; set; }

        /// <summary>
        /// Дополнительная нформация
        /// </summary>
        public string WalkTrace { get; set; } = "";

        /// <summary>
        /// Objects on the way from the root to the one being walked, so a back-reference is not
        /// walked again.
        /// </summary>
        private readonly List<object> walkPath = new List<object>();

        public PropertyList(object source, string sourceName)
        {
            Data = new List<PropertyData>();
            // For a class-typed root the root itself gets no row, so Data starts directly with its
            // properties at Level 0.
            Data.AddRange(GetPropertyList(source, sourceName, ""));
            sourceObject = source;
        }

        /// <summary>
        /// Рекурсивно собирает все данные объекта source
        /// включая типы числовых и строковых данных, а также пользовательских классов
        /// </summary>
        /// <param name="source">Исходный объект</param>
        /// <param name="sourceName">Настоящее название свойства объекта</param>
        /// <param name="parentInfo">название родительского свойства</param>
        /// <param name="level">Уровень рекурсии</param>
        /// <returns></returns>
        public List<PropertyData> GetPropertyList(object source, string sourceName, string parentInfo, int level = 0)
        {
            var all = new List<PropertyData>();
            // A null source yields no rows, so a null property value leaves its headline row with
            // no children under it.
            if(source == null) return all;
            Type sourceType = source.GetType();

            Type objRealType = null;

            // This row describes the source itself only in the simple, list, array and fallback
            // cases. In the class case it is replaced once per property, and the object's own
            // heading row comes from the caller.
            PropertyData row = new PropertyData(sourceName);
            row.Header = sourceName;

            // WalkTrace grows with every visited path and marker; it is diagnostic text only and never
            // cleared.
            WalkTrace += "\n" + parentInfo + "/" + sourceName;

            // Simple values are checked before walkPath, so they are never pushed onto it and the
            // same value may appear any number of times.
            if (PropertyQuestion.IsSimpleType(sourceType))
            {
                WalkTrace += " IsValueType ";
                row.StrValue = source.ToString();
                row.Level = level;
                row.PropInfo = "".PadLeft(level * 2) + sourceName + "(" + sourceType.ToString() + ")";
                all.Add(row);
                return all;
            }

            // ReferenceEquals is checked against the current ancestors only. An object reached
            // again through a back-reference yields no rows, while one object reached through two
            // separate branches is walked both times. Every branch below falls through to the
            // RemoveAt at the end, which keeps each push paired with its pop.
            if (walkPath.Any(o => ReferenceEquals(o, source))) return all;
            walkPath.Add(source);

            // Only the exact List<T> generic counts here; other collections such as arrays go to
            // the later branches.
            bool bList = sourceType.IsGenericType && sourceType.GetGenericTypeDefinition() == typeof(List<>);
            bool bEnumerable = sourceType.GetInterface("IEnumerable", true) != null;

            if (bList)
            {
                if (bList) WalkTrace += "  !LIST!";
                foreach (var item in (IEnumerable)source)
                {
                    // The runtime type of the first item decides how every item of the list is
                    // shown.
                    objRealType = item.GetType();
                    break;
                }

                row.PropInfo = "".PadLeft(level * 2) + sourceName + "(" + sourceType.ToString() + ")";
                // An empty list has no item type and gets one empty row.
                if (objRealType == null || PropertyQuestion.IsSimpleType(objRealType))
                {
                    // Simple items are joined with a trailing ";", so a list holding 1 and 2 gives
                    // "1;2;" and an empty list gives "".
                    string str = "";
                    foreach (var item in (IEnumerable)source)
                    {
                        str += item.ToString() + ";";
                    }
                    row.StrValue = str;
                    row.Level = level;
                    all.Add(row);
                }
                else
                {
                    row.Headline = true;
                    all.Add(row);
                    foreach (var item in (IEnumerable)source)
                    {
                        // Each item is walked under the list's own name, one level deeper, with
                        // the list row's PropInfo as its parent path.
                        all.AddRange(GetPropertyList(item, sourceName, row.PropInfo, level + 1));
                    }
                }
            }
            else
            {
                WalkTrace += " NOT LIST";
                if (source.GetType().IsArray)
                {
                    WalkTrace += " ARRAY";
                    /// тут код на случай обработки массива

                    row.PropInfo = "".PadLeft(level * 2) + sourceName + "(" + sourceType.ToString() + ")";
                    row.Level = level;

                    // Array elements are not walked: the array gets one row with its type text and
                    // no value.
                    all.Add(row);
                }
                else if (sourceType.IsClass)
                {
                    WalkTrace += " CLASS";
                    // DeclaredOnly means inherited public properties are not collected; only those
                    // declared on the runtime type itself are walked. Indexers have no value without
                    // an index and are left out.
                    var sourceProperties = sourceType.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty).Where(p => p.GetIndexParameters().Length == 0);
                    foreach (var prop in sourceProperties)
                    {
                        row = new PropertyData(prop.Name);
                        Type propType = prop.PropertyType;

                        // Once the parent path grows past 300 characters, only its last 100 are
                        // kept, so a 350-character path shrinks to its final 100. This bounds the
                        // length of the path text appended to WalkTrace at deep nesting.
                        if (parentInfo.Length > 300) parentInfo = parentInfo.Substring(parentInfo.Length - 100);

                        // Property rows share the level of the object that owns them; only objects
                        // nested inside a property move one level deeper.
                        row.PropInfo = "".PadLeft(level * 2) + prop.Name + "(" + propType.ToString() + ")";
                        WalkTrace += "\n" + parentInfo + "/" + prop.Name + "(" + propType.ToString() + ")";
                        
                        row.Header = PropertyQuestion.GetPropertyHeader(prop);

                        row.Level = level;

                        if (PropertyQuestion.IsSimpleType(propType))
                        {
                            // A null simple value is shown as an empty string.
                            object obj = prop.GetValue(source);

                            row.StrValue = (obj == null) ? "" : obj.ToString();

                            row.Level = level;
                            all.Add(row);
                            continue;
                        }

                        if (propType.IsClass)
                        {
                            row.StrValue = "";
                            // Unlike the list branch above, the item type here comes from the
                            // declared generic argument, not from the runtime type of an item.
                            bool bPropList = propType.IsGenericType && propType.GetGenericTypeDefinition() == typeof(List<>);
                            bool bPropEnumerable = propType.GetInterface("IEnumerable", true) != null;

                            if (bPropList)
                            {
                                WalkTrace += "  !LIST!";
                                row.PropInfo += " LIST";
                            }

                            if (bPropList)
                            {
                                var objList = (System.Collections.IList)prop.GetValue(source, null);
                                if (objList != null)
                                {
                                    Type itemType = propType.GetGenericArguments()[0];
                                    WalkTrace += " itemType: " + itemType.ToString();

                                    if (PropertyQuestion.IsSimpleType(itemType))
                                    {
                                        // Элементы списка - простые типы значений
                                        string str = "";
                                        foreach (var item in objList)
                                        {
                                            // Items are joined with ", ", so 1 and 2 give "1, 2,
                                            // ".
                                            str += item.ToString() + ", ";
                                        }
                                        row.StrValue = str;
                                        all.Add(row);
                                    }
                                    else
                                    {
                                        // Элементы списка - объекты сложных классов
                                        row.Headline = true;
                                        all.Add(row);
                                        foreach (var item in objList)
                                        {
                                            all.AddRange(GetPropertyList(item, prop.Name, row.PropInfo, level + 1));
                                        }
                                    }
                                }
                                else
                                {
                                    WalkTrace += " objList = NULL!!";
                                    // A null list property is still listed, with "????" as its
                                    // value.
                                    row.StrValue = "????";
                                    all.Add(row);
                                }
                            }
                            else
                            {
                                row.Headline = true;
                                all.Add(row);
                                // The nested walk goes by the value's runtime type, so a property
                                // declared as a base class is walked through the declared
                                // properties of its actual type.
                                var value = prop.GetValue(source, null);
                                all.AddRange(GetPropertyList(value, prop.Name, row.PropInfo, level + 1));
                            }
                            continue;
                        }
                        // Reached for declared property types that are neither simple nor classes,
                        // such as interfaces or structs that IsSimpleType rejects; the row carries
                        // the marker and no value.
                        WalkTrace += " NOT CLASS/NOT VALUE TYPE (Х/З?) ";
                        row.PropInfo += " NOT CLASS/NOT VALUE TYPE (Х/З?) ";
                        all.Add(row);
                    }
                }
                else
                {

                    // The same marker is used for a runtime object that is neither simple,
                    // List<T>, array nor class; here it also becomes the row's value.
                    WalkTrace += " NOT CLASS/NOT VALUE TYPE (Х/З?) ";
                    row.StrValue = " NOT CLASS/NOT VALUE TYPE (Х/З?) ";
                    row.PropInfo += " NOT CLASS/NOT VALUE TYPE (Х/З?) ";
                    all.Add(row);
                }
            }

            // Pops the entry pushed before the branches, so siblings that share this object can
            // still be walked.
            walkPath.RemoveAt(walkPath.Count - 1);
            return all;

          
        }

        public string GetPropertiesInfo()
        {
            // The text starts with the runtime type name of the root.
            string ret = "Тип: " + sourceObject.GetType().ToString();
            if (Data.Count() > 0)
            {
                foreach (var item in Data)
                {
                    // Headline rows end with ":" and show no value. A row with an empty Header
                    // shows only its property name, without a value.
                    if (item.Headline)
                        ret += "\n" + "".PadLeft(item.Level * 2) + (item.Header == "" ? item.PropertyName : item.Header + ":");
                    else
                        ret += "\n" + "".PadLeft(item.Level * 2) + (item.Header == "" ? item.PropertyName : item.Header + " = " + item.StrValue);

                    // The length check runs after a row is appended, so the text can pass 1000
                    // characters by the last row added; every later row is dropped.
                    if (ret.Length > 1000)
                    {
                        break;
                    }
                }
            }
            else
            {
                // With no rows, the result is just the type line followed by " NO DATA".
                ret += " NO DATA";
            }
            return ret;
        }
    }
}
