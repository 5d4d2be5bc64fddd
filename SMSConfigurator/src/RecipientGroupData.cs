/*
 * Holds one recipient group's ID, label, node name and description as plain get/set properties,
 * with no validation or defaults beyond the field types.
 */
namespace SMSConfigurator
{
	/// <summary>
	/// Summary description for RecipientGroupData.
	/// </summary>
	public class RecipientGroupData
	{
		private int id;
		private string label;
		private string nodeName;
		private string description;

		public int ID 
		{
			get { return this.id; }
			set { this.id = value; }
		}

		public string Label 
		{
			get { return this.label; }
			set { this.label = value; }
		}

		public string NodeName 
		{
			get { return this.nodeName; }
			set { this.nodeName = value; }
		}

		public string Description 
		{
			get { return this.description; }
			set { this.description= value; }
		}


		/// <summary>
		/// Fields start at 0 and null until the caller assigns them.
		/// </summary>
		public RecipientGroupData()
		{
		}
	}
}
