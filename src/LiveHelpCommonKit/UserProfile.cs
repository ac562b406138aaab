using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;

namespace TELTATRO.LiveHelpCommonKit
{
	/// <summary>
	/// A user's profile, its items by name: the UserProfile table's own columns, and the others in its Fields XML.
	/// </summary>
	public class UserProfile
	{
		#region Member fields

		private static readonly Dictionary<string, Type> smColumns = new Dictionary<string, Type>
		{
			{ "ID", typeof(int) },
			{ "UserGuid", typeof(Guid) },
			{ "EmailAddress", typeof(string) },
			{ "PostalCode", typeof(string) },
			{ "CommentReplyNotification", typeof(bool) },
			{ "CommentSameTopicNotification", typeof(bool) },
			{ "CommentSameHelpSystemNotification", typeof(bool) },
		};

		private readonly Dictionary<string, string> mItems = new Dictionary<string, string>();

		#endregion

		public UserProfile(XmlDocument fields)
		{
			if (fields != null)
			{
				Load(fields);
			}
		}

		public Dictionary<string, string> Items
		{
			get { return mItems; }
		}

		/// <summary>
		/// Reads the items of a Fields XML: &lt;Fields&gt;&lt;Name&gt;text&lt;/Name&gt;...&lt;/Fields&gt;.
		/// </summary>
		public void Load(XmlDocument fields)
		{
			foreach (XmlNode node in fields.DocumentElement.ChildNodes)
			{
				if (node is XmlElement)
				{
					mItems[node.Name] = node.InnerText;
				}
			}
		}

		/// <summary>
		/// The profile as one row of the UserProfile table.
		/// </summary>
		public DataTable GetDataTable()
		{
			var table = new DataTable("UserProfile");
			foreach (var column in smColumns)
			{
				table.Columns.Add(column.Key, column.Value);
			}
			table.Columns.Add("Fields", typeof(string));

			var fields = new XmlDocument();
			fields.AppendChild(fields.CreateElement("Fields"));
			DataRow row = table.NewRow();
			foreach (var item in mItems)
			{
				Type type;
				if (!smColumns.TryGetValue(item.Key, out type))
				{
					fields.DocumentElement.AppendChild(fields.CreateElement(item.Key)).InnerText = item.Value;
				}
				else if (item.Value.Length > 0)
				{
					row[item.Key] = type == typeof(Guid) ? new Guid(item.Value) : Convert.ChangeType(item.Value, type);
				}
			}
			row["Fields"] = fields.OuterXml;
			table.Rows.Add(row);
			return table;
		}
	}
}
