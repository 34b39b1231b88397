// Stand-in for the CodeTitans.JSon library (no registry serves it): parses JSON text with the
// framework's JavaScriptSerializer and gives its members by name.
namespace CodeTitans.JSon
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Web.Script.Serialization;

	public interface IJSonObject
	{
		/// <summary>
		/// The member of that name, or null where the object has none.
		/// </summary>
		IJSonObject this[string name] { get; }

		/// <summary>
		/// The value as JSON text would spell it, without quotes.
		/// </summary>
		string StringValue { get; }
	}

	public class JSonReader
	{
		public IJSonObject ReadAsJSonObject(string text)
		{
			return new JSonObject(new JavaScriptSerializer().DeserializeObject(text));
		}

		class JSonObject : IJSonObject
		{
			readonly object mValue;

			public JSonObject(object value)
			{
				mValue = value;
			}

			public IJSonObject this[string name]
			{
				get
				{
					IDictionary<string, object> members = mValue as IDictionary<string, object>;
					object member;
					return members != null && members.TryGetValue(name, out member) ? new JSonObject(member) : null;
				}
			}

			public string StringValue
			{
				get
				{
					if (mValue is bool)
					{
						return (bool)mValue ? "true" : "false";
					}
					return Convert.ToString(mValue, CultureInfo.InvariantCulture);
				}
			}
		}
	}
}
