/*
 * Marks properties with a display header and holds per-property display data, plus static
 * reflection checks that sort properties into simple values, collections and headed entries.
 * PropertyHeaderAttribute carries the text that GetPropertyHeader reads back, and PropertyData
 * holds one property's name, value, header, string form and nesting level.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

namespace Welletec.GARVANEX.SystemDiagnostic
{
	[AttributeUsage(AttributeTargets.Property)]
	public class PropertyHeaderAttribute : Attribute
	{
		private string header;
		public Type type;

		public PropertyHeaderAttribute(string header)
		{
			this.header = header;
		}

		public string Header
		{
			get { return this.header; }
			private set { this.header = value; }
		}
	}

	public class PropertyData
	{
		public string PropertyName { get; set; }
		public string PropInfo { get; set; }
		public object Value { get; set; }
		public string Header { get; set; }
		public bool Headline { get; set; }
		public string StrValue { get; set; }
		public int Level { get; set; }

		public PropertyData(string name)
		{
			PropertyName = name;
			Level = 0;
			Header = "";
			Headline = false;
			StrValue = "";
		}
	}


	public static class PropertyQuestion
	{
		public static Type[] SimpleTypes;

		static PropertyQuestion()
		{
			SimpleTypes = new Type[] { typeof(Enum), typeof(String), typeof(Decimal), typeof(DateTime), typeof(DateTimeOffset), typeof(TimeSpan), typeof(Guid) };
		}

		public static bool IsCollection(PropertyInfo p)
		{

			try
			{
				// Non-generic property types make GetGenericTypeDefinition throw, which the catch
				// turns into false.
				Type generic = p.PropertyType.GetGenericTypeDefinition();

				return typeof(Collection<>).IsAssignableFrom(generic) || typeof(Collection<>).IsAssignableFrom(generic);
			}
			catch
			{
				return false;
			}
		}

		public static Boolean IsSimpleType(Type type)
		{
			// GetTypeCode is not Object for primitives, string, decimal, DateTime and enums, and
			// Nullable<T> recurses into T, so int? counts as simple through int.
			return
				type.IsPrimitive ||
				SimpleTypes.Contains(type) ||
				Type.GetTypeCode(type) != TypeCode.Object ||
				(type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>)
				&& IsSimpleType(type.GetGenericArguments()[0]))
				;
		}


		public static string GetPropertyHeader(PropertyInfo propInfo)
		{


			// Only PropertyHeaderAttribute is looked for, so other attributes are passed over.
			object[] attrsInfo = propInfo.GetCustomAttributes(typeof(PropertyHeaderAttribute), false);
			if (attrsInfo.Count() > 0)
			{
				// Only the first matching attribute's text is returned.
				return (attrsInfo[0] as PropertyHeaderAttribute).Header;

			}
			else return "";
		}

	}
}
