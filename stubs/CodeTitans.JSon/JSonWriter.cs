// Stand-in for the CodeTitans.JSon library (no registry serves it): writes one flat JSON object,
// leaving the escaping to the framework's JavaScriptSerializer.
namespace CodeTitans.JSon
{
	using System.Text;
	using System.Web.Script.Serialization;

	public class JSonWriter
	{
		readonly StringBuilder mOutput = new StringBuilder();
		readonly JavaScriptSerializer mSerializer = new JavaScriptSerializer();
		bool mFirstMember;

		public void WriteObjectBegin()
		{
			mOutput.Append('{');
			mFirstMember = true;
		}

		public void WriteMember(string name, string value)
		{
			if (!mFirstMember)
			{
				mOutput.Append(", ");
			}
			mFirstMember = false;
			mOutput.Append(mSerializer.Serialize(name)).Append(": ").Append(mSerializer.Serialize(value));
		}

		public void WriteObjectEnd()
		{
			mOutput.Append('}');
		}

		public override string ToString()
		{
			return mOutput.ToString();
		}
	}
}
