// Stand-in for SQLiteNetExtensions' TextBlobAttribute (that package is not served here): sqlite-net leaves the property out of its table.
namespace SQLiteNetExtensions.Attributes {
	[AttributeUsage(AttributeTargets.Property)]
	public class TextBlobAttribute : SQLite.IgnoreAttribute {
		/// <summary>
		/// The textProperty argument is dropped here, while SQLiteNetExtensions' own attribute
		/// keeps it to fill that text property from the blob.
		/// </summary>
		public TextBlobAttribute(string textProperty) { }
	}
}
