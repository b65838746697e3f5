// Stand-in for the modelling tool's report engine (SALIBNET.SAReportRunner, sa.LibNetCS), a host
// that is not rebuilt here. It reads only the report texts the service sends (TABULAR steps of
// Select/Where clauses joined by relations, FIELD aliases of a property and the DIAGRAM option) over
// the items, properties and relations that the sample encyclopedias keep in its own tables (SAItems,
// SAItemProperties, SARelations), and writes its answer as an XML file that SARestWebService.xsl
// turns into REST XML. For DIAGRAM it draws a plain SVG (the diagram's name and one labelled box for
// each symbol contained in it); it is not a renderer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace sa
{
	public static class LibNetCS
	{
		public enum SAOBJ
		{
			iOBJECT_DIAGRAM = 1
		}
	}
}

namespace SALIBNET
{
	public class SAReportRunner
	{
		public string encyc_str_access { get; set; }
		public string server_str_access { get; set; }
		public string reportname_access { get; set; }
		public string reportfile_access { get; set; }
		public string rptText_access { get; set; }
		public string swgstr_access { get; set; }
		public string tempfolder_access { get; set; }
		public string user_access { get; set; }
		public long wsID_access { get; set; }
		public string xslfile_access { get; set; }
		public string LogFolder_access { get; set; }
		public string fileCache_access { get; set; }
		public bool Debug_access { get; set; }
		public string StrConn_access { get; set; }

		class Item
		{
			public long Identity, WorkspaceId, Class;
			public string TypeName, Name;
			public List<KeyValuePair<string, string>> Properties = new List<KeyValuePair<string, string>>();
		}

		class Relation
		{
			public long From, To, Number;
			public string Name;
		}

		/// <summary>One step of a TABULAR body: its Where clauses as (field, value, ignore case), and its Select.</summary>
		class Step
		{
			public List<Tuple<string, string, bool>> Wheres = new List<Tuple<string, string, bool>>();
			public string Select;
		}

		static readonly Regex Token = new Regex("\"[^\"]*\"|=|[{}]|[^\\s{}=\"]+");
		static readonly Regex Field = new Regex("FIELD\\s+\"([^\"]*)\"\\s*\\{[^}]*?SOURCE\\s+PROPERTY\\s+\"([^\"]*)\"", RegexOptions.IgnoreCase);

		public bool RunReport(ref string output, ref string key, ref Hashtable table)
		{
			try
			{
				Dictionary<string, string> aliases = new Dictionary<string, string>();
				foreach (Match m in Field.Matches(rptText_access))
				{
					aliases[m.Groups[1].Value] = m.Groups[2].Value;
				}
				string sBody = rptText_access.Substring(rptText_access.IndexOf("TABULAR", StringComparison.OrdinalIgnoreCase));
				List<string> tokens = Token.Matches(sBody).Cast<Match>().Select(m => m.Value).ToList();
				List<Step> steps = new List<Step> { new Step() };
				bool bDiagram = false;
				for (int i = 0; i < tokens.Count; i++)
				{
					string sWord = Unquote(tokens[i]).ToUpperInvariant();
					if (sWord == "JOIN")
					{
						steps.Add(new Step());
					}
					else if (sWord == "DIAGRAM" && !tokens[i].StartsWith("\""))
					{
						bDiagram = true;
					}
					else if (sWord == "SELECT")
					{
						steps[steps.Count - 1].Select = Unquote(tokens[++i]);
					}
					else if (sWord == "WHERE" && i + 3 < tokens.Count && tokens[i + 2] == "=")
					{
						bool bIgnoreCase = i + 4 < tokens.Count && tokens[i + 4].ToUpperInvariant() == "IGNORECASE";
						steps[steps.Count - 1].Wheres.Add(Tuple.Create(Unquote(tokens[i + 1]).ToUpperInvariant(), Unquote(tokens[i + 3]), bIgnoreCase));
						i += bIgnoreCase ? 4 : 3;
					}
				}

				List<Item> items;
				List<Relation> relations;
				Load(out items, out relations);

				// Steps alternate: items, relation, items, ... The answer is the items of the step with Select
				// that are linked through every relation step to items of the other steps.
				List<List<Item>> reached = new List<List<Item>>();
				for (int s = 0; s < steps.Count; s += 2)
				{
					List<Item> candidates = items.Where(it => Matches(it, steps[s])).ToList();
					if (s > 0)
					{
						List<Item> previous = reached[reached.Count - 1];
						candidates = candidates.Where(to => previous.Any(from => Linked(relations, from, to, steps[s - 1]))).ToList();
					}
					reached.Add(candidates);
				}
				for (int r = reached.Count - 2; r >= 0; r--)
				{
					List<Item> next = reached[r + 1];
					reached[r] = reached[r].Where(from => next.Any(to => Linked(relations, from, to, steps[2 * r + 1]))).ToList();
				}
				int iSelect = Math.Max(0, steps.FindIndex(st => st.Select != null));
				iSelect -= iSelect % 2;
				Step select = steps[iSelect];
				List<Item> answer = reached[iSelect / 2];

				string sFile = Path.Combine(tempfolder_access, "SAReport_" + Guid.NewGuid().ToString("N"));
				XmlDocument doc = new XmlDocument();
				XmlElement root = doc.CreateElement("Report");
				doc.AppendChild(root);
				Tuple<string, string, bool> classWhere = select.Wheres.FirstOrDefault(w => w.Item1 == "CLASS" || w.Item1 == "CLASS NUMBER");
				if (classWhere != null)
				{
					root.SetAttribute("SelectClass", ClassNumber(classWhere.Item2).ToString());
				}
				string sSelect = select.Select == null ? "SAAllProps" : select.Select;
				string sLabel;
				aliases.TryGetValue(sSelect, out sLabel);
				foreach (Item it in answer)
				{
					XmlElement element = doc.CreateElement("Item");
					element.SetAttribute("Class", it.Class.ToString());
					element.SetAttribute("TypeName", it.TypeName);
					element.SetAttribute("Identity", it.Identity.ToString());
					element.SetAttribute("Name", it.Name);
					element.SetAttribute("WorkspaceId", it.WorkspaceId.ToString());
					foreach (KeyValuePair<string, string> property in it.Properties)
					{
						if (sSelect.Equals("SAAllProps", StringComparison.OrdinalIgnoreCase) || property.Key == sLabel)
						{
							XmlElement prop = doc.CreateElement("Property");
							prop.SetAttribute("Label", property.Key);
							prop.InnerText = property.Value;
							element.AppendChild(prop);
						}
					}
					root.AppendChild(element);
				}
				if (bDiagram && answer.Count > 0)
				{
					string sSvg = sFile + ".svg";
					WriteDiagram(sSvg, answer[0], items.Where(it => relations.Any(rel => rel.From == it.Identity && rel.To == answer[0].Identity && rel.Name == "contained in")).ToList());
					XmlElement link = doc.CreateElement("svglink");
					link.InnerText = Path.GetFileName(sSvg);
					root.AppendChild(link);
				}
				doc.Save(sFile + ".xml");
				output = sFile + ".xml";
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		static string Unquote(string sToken)
		{
			return sToken.Trim('"');
		}

		static long ClassNumber(string sValue)
		{
			switch (sValue.ToUpperInvariant())
			{
				case "DIAGRAM": return 1;
				case "SYMBOL": return 2;
				case "DEFINITION": return 3;
				default: return long.Parse(sValue);
			}
		}

		static bool Matches(Item it, Step step)
		{
			foreach (Tuple<string, string, bool> where in step.Wheres)
			{
				bool bMatch;
				switch (where.Item1)
				{
					case "CLASS":
					case "CLASS NUMBER":
						bMatch = it.Class == ClassNumber(where.Item2);
						break;
					case "TYPE":
						bMatch = string.Equals(it.TypeName, where.Item2, where.Item3 ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
						break;
					case "IDENTITY":
						bMatch = it.Identity == long.Parse(where.Item2);
						break;
					default:
						bMatch = false;
						break;
				}
				if (!bMatch)
				{
					return false;
				}
			}
			return true;
		}

		static bool Linked(List<Relation> relations, Item from, Item to, Step join)
		{
			return relations.Any(rel => rel.From == from.Identity && rel.To == to.Identity && join.Wheres.All(w =>
				w.Item1 == "RELATION" ? string.Equals(rel.Name, w.Item2, StringComparison.OrdinalIgnoreCase)
				: w.Item1 == "RELATION NUMBER" && rel.Number == long.Parse(w.Item2)));
		}

		void Load(out List<Item> items, out List<Relation> relations)
		{
			items = new List<Item>();
			relations = new List<Relation>();
			SqlConnection connection = new SqlConnection(StrConn_access);
			connection.Open();
			try
			{
				connection.ChangeDatabase(encyc_str_access);
				Dictionary<long, Item> byIdentity = new Dictionary<long, Item>();
				string sWorkspace = wsID_access != 0 ? " where i.WID = @WID" : "";
				using (DbDataReader reader = Query(connection, "select i.Identity, i.WID, i.Class, m.Name, i.Name from SAItems i left join MetaData m on m.Class = i.Class and m.Type = i.Type" + sWorkspace + " order by i.Identity"))
				{
					while (reader.Read())
					{
						Item it = new Item { Identity = reader.GetInt64(0), WorkspaceId = reader.GetInt64(1), Class = reader.GetInt64(2), TypeName = reader.IsDBNull(3) ? "" : reader.GetString(3), Name = reader.GetString(4) };
						items.Add(it);
						byIdentity[it.Identity] = it;
					}
				}
				using (DbDataReader reader = Query(connection, "select Identity, Label, Value from SAItemProperties order by rowid"))
				{
					while (reader.Read())
					{
						Item it;
						if (byIdentity.TryGetValue(reader.GetInt64(0), out it))
						{
							it.Properties.Add(new KeyValuePair<string, string>(reader.GetString(1), reader.IsDBNull(2) ? "" : reader.GetString(2)));
						}
					}
				}
				using (DbDataReader reader = Query(connection, "select FromIdentity, ToIdentity, RelationNumber, RelationName from SARelations"))
				{
					while (reader.Read())
					{
						relations.Add(new Relation { From = reader.GetInt64(0), To = reader.GetInt64(1), Number = reader.GetInt64(2), Name = reader.GetString(3) });
					}
				}
			}
			finally
			{
				connection.Close();
			}
		}

		DbDataReader Query(SqlConnection connection, string sSql)
		{
			DbCommand command = connection.CreateCommand();
			command.CommandText = sSql;
			DbParameter workspace = command.CreateParameter();
			workspace.ParameterName = "@WID";
			workspace.Value = wsID_access;
			command.Parameters.Add(workspace);
			return command.ExecuteReader();
		}

		static void WriteDiagram(string sFile, Item diagram, List<Item> symbols)
		{
			int iHeight = 60 + 70 * symbols.Count;
			using (XmlWriter svg = XmlWriter.Create(sFile))
			{
				svg.WriteStartElement("svg");
				svg.WriteAttributeString("width", "400");
				svg.WriteAttributeString("height", iHeight.ToString());
				svg.WriteStartElement("rect");
				svg.WriteAttributeString("width", "400");
				svg.WriteAttributeString("height", iHeight.ToString());
				svg.WriteAttributeString("fill", "white");
				svg.WriteEndElement();
				WriteText(svg, 20, 30, diagram.Name);
				for (int i = 0; i < symbols.Count; i++)
				{
					svg.WriteStartElement("rect");
					svg.WriteAttributeString("x", "20");
					svg.WriteAttributeString("y", (50 + 70 * i).ToString());
					svg.WriteAttributeString("width", "360");
					svg.WriteAttributeString("height", "50");
					svg.WriteAttributeString("fill", "none");
					svg.WriteAttributeString("stroke", "black");
					svg.WriteEndElement();
					WriteText(svg, 30, 80 + 70 * i, symbols[i].Name);
				}
				svg.WriteEndElement();
			}
		}

		static void WriteText(XmlWriter svg, int x, int y, string sText)
		{
			svg.WriteStartElement("text");
			svg.WriteAttributeString("x", x.ToString());
			svg.WriteAttributeString("y", y.ToString());
			svg.WriteString(sText);
			svg.WriteEndElement();
		}
	}
}
