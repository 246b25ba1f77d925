using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace NoQuarter.Scripting
{
	/// <summary>Model files: the 3D figures packages carry (fighters, actors, statuses and effects),
	/// the poses they act with and the scenery dressings of arenas, schema v1.</summary>
	///
	/// <remarks>
	/// <para>
	/// MODEL, schema 1, at view3d/{fighters|actors|statuses|effects}/{id}.json.<br/>
	/// {"format": "nq-model", "version": 1, "radius": 12, "pixels": 46,
	/// "parts": [ {"name": "torso", "parent": null, "positions": [x,y,z, …],
	/// "normals": […], "pivot": …, "spin": […],
	/// "submeshes": [ {"color": "ffd9c0", "material": "skin", "triangles": […]}, … ]}, … ]}<br/>
	/// “parts” holds 1 to 64 named parts; a parent must name another part of the model and no part
	/// may hang from itself.  A part’s mesh has one triangle list per colour (submesh), and every
	/// triangle index points at one of that part’s own vertices.  Vertices, triangles and submeshes
	/// are also limited across the whole model.  “anchors” name points given as three numbers.
	/// </para>
	/// <para>
	/// POSES, schema 1: {"format": "nq-poses", "rows": {…}}, keyed by sprite row (0 to
	/// {MaxFrame}).  Each row may hold a "name", "ease" (0 … 1), "spin", "glide", a "base" pose and
	/// "columns": a list of poses, or whole numbers reusing another column of the row.  A pose maps
	/// part names to {"at", "turn", "scale"}, and may carry "show"/"hide" (part names), "color"
	/// (material → “rrggbb”) and "stun" (true or false).
	/// </para>
	/// <para>
	/// DRESSING: {"format": "nq-scenery"} with "objects" (an actor, a model and a position each),
	/// "decor" (a model, a position and a size each) or both.</para></remarks>
	public static class ModelFiles
	{
		/// <summary>The model folders under view3d/.</summary>
		public const string Fighters = "fighters";
		public const string Poses = "poses";
		public const string Actors = "actors";

		/// <summary>view3d/statuses/{id}.json: models checked the same way as a fighter.</summary>
		public const string Statuses = "statuses";

		/// <summary>view3d/effects/{id}.json: models checked the same way as a fighter.</summary>
		public const string Effects = "effects";

		/// <summary>Scenery dressings of arenas.</summary>
		public const string Arenas = "arenas";

		public const int MaxParts = 64;
		public const int MaxPartVertices = 65535;
		public const int MaxVertices = 131072;    // every part, in all
		public const int MaxTriangles = 262144;   // every part, in all
		public const int MaxSubmeshes = 256;      // every part, in all
		public const double MaxNumber = 10000;
		public const int MaxNameChars = 64;
		public const int MaxListItems = 64;
		public const int MaxPoseRows = 64;
		public const int MaxPoseColumns = 64;
		public const int MaxPoseParts = 64;       // parts one pose names
		public const int MaxFrame = 1023;
		public const int MaxDressingObjects = 1024;
		public const int MaxDressingDecor = 512;
		private const int MaxProblems = 4;

		/// <summary>The path of model {id} (lower case, as everywhere), or null for a folder this
		/// loader does not keep models in.</summary>
		public static string PathOf(string kind, string id)
		{
			if (String.IsNullOrEmpty(id) || !PackageRules.IsModelFolder(kind)) return null;
			string path = "view3d/"+kind+"/"+id.ToLowerInvariant()+".json";
			// The built path is checked again with IsModel, so an id that yields a path outside
			// the model rules gives null.
			return PackageRules.IsModel(path) ? path : null;
		}

		/// <summary>Splits a model path into its folder and id; false if it is not one.</summary>
		public static bool TrySplit(string path, out string kind, out string id)
		{
			kind = id = null;
			if (!PackageRules.IsModel(path)) return false;
			string[] parts = path.Split('/');
			kind = parts[1];  // view3d/{kind}/…
			// IsModel is relied on for the view3d/{kind}/{id}.json shape, so index 2 exists and
			// ends in ".json".
			id = parts[2].Substring(0, parts[2].Length-".json".Length);  // IsModel: view3d/{kind}/{id}.json
			return true;
		}

		/// <summary>Parses a model file, validating it (<see cref="Check"/>); null with the reason.</summary>
		public static JObject Read(string kind, string text, int maxDepth, out string problem)
		{
			JObject doc;
			try { doc = GameTypeManifest.ParseObject(text ?? "", maxDepth); }
			catch (Exception e) { problem = "not valid JSON: "+e.Message; return null; }
			List<string> problems = Check(kind, doc);
			// Only the first problem is returned, though Check may have found up to four.
			problem = problems.Count > 0 ? problems[0] : null;
			return problem == null ? doc : null;
		}

		/// <summary>A model, pose or dressing document, validated; the list is empty when it passes. Capped at
		/// <see cref="MaxProblems"/> entries; <see cref="Problems.Full"/> tells the checks to stop adding more.</summary>
		public static List<string> Check(string kind, JObject doc)
		{
			var p = new Problems();
			switch (kind)
			{
				case Fighters: case Actors: case Statuses: case Effects: CheckModel(doc, p); break;
				case Poses: CheckPoses(doc, p); break;
				case Arenas: CheckDressing(doc, p); break;
				default: p.Add("'"+kind+"' is not a 3D view folder"); break;
			}
			return p.List;
		}

		// ---- model ----
		private static void CheckModel(JObject doc, Problems p)
		{
			if (Text(doc["format"])!="nq-model") { p.Add("not an nq-model file (it needs \"format\": \"nq-model\")"); return; }
			CheckVersion(doc, "model", p);
			OptionalText(doc, "id", MaxNameChars, p);
			OptionalNumber(doc, "radius", p, 0, false);
			OptionalNumber(doc, "pixels", p, 0, true);
			OptionalNumber(doc, "lift", p, 0, true);
			OptionalChoice(doc, "fit", p, null, "hitbox");
			OptionalChoice(doc, "fitShape", p, null, "circle", "box");
			OptionalChoice(doc, "anchor", p, null, "body", "head", "top");
			OptionalBool(doc, "fitHeight", true, p);
			OptionalBool(doc, "shadow", true, p);
			CheckAnchors(doc["anchors"], p);
			if (p.Full) return;

			var parts = doc["parts"] as JArray;
			if (parts==null || parts.Count==0 || parts.Count>MaxParts) { p.Add("'parts' must be a list of 1 to "+MaxParts+" parts"); return; }
			var parents = new Dictionary<string, string>(StringComparer.Ordinal);
			int vertices = 0, triangles = 0, submeshes = 0;
			for (int i=0; i<parts.Count && !p.Full; i++) CheckPart(parts[i], i, parents, ref vertices, ref triangles, ref submeshes, p);
			// Limits counted across the whole model, each overflow reported once.
			if (p.Full) return;
			if (vertices>MaxVertices) p.Add(vertices+" vertices in all, over the "+MaxVertices+" a model may have");
			if (triangles>MaxTriangles) p.Add(triangles+" triangles in all, over the "+MaxTriangles+" a model may have");
			if (submeshes>MaxSubmeshes) p.Add(submeshes+" colours (submeshes) in all, over the "+MaxSubmeshes+" a model may have");

			CheckParents(parents, p);
		}

		private static void CheckPart(JToken token, int index, Dictionary<string, string> parents, ref int vertices, ref int triangles, ref int submeshes, Problems p)
		{
			var part = token as JObject;
			if (part==null) { p.Add("part "+index+" must be an object"); return; }
			string name = Text(part["name"]);
			if (String.IsNullOrEmpty(name) || name.Length>MaxNameChars) { p.Add("part "+index+" needs a name of 1 to "+MaxNameChars+" characters"); return; }
			string where = "part '"+name+"'";
			// Names are the dictionary keys, so a repeated name is refused before it could
			// overwrite the first part's parent entry.
			if (parents.ContainsKey(name)) { p.Add("two parts are called '"+name+"' (poses name parts: each needs its own name)"); return; }
			JToken parent = part["parent"];
			if (parent!=null && parent.Type!=JTokenType.Null && parent.Type!=JTokenType.String) { p.Add(where+": 'parent' must be another part's name, or null"); return; }
			parents[name] = Text(parent);

			var positions = part["positions"] as JArray;
			if (positions==null || positions.Count%3!=0) { p.Add(where+": 'positions' must be a list of x, y, z numbers (its length a multiple of 3)"); return; }
			int count = positions.Count/3;
			// The per-part cap is checked before the numbers are scanned, so a huge part is
			// refused without walking its list.
			if (count>MaxPartVertices) { p.Add(where+": "+count+" vertices, over the "+MaxPartVertices+" a part may have (split it into parts)"); return; }
			// Counted before the numbers are checked, so the model-wide total includes every part
			// read so far even if a later check in this part fails.
			vertices += count;
			if (!AllNumbers(positions)) { p.Add(where+": a position is not a number within ±"+MaxNumber.ToString("0")); return; }

			JToken normals = part["normals"];
			if (normals!=null && normals.Type!=JTokenType.Null)
			{
				var list = normals as JArray;
				if (list==null || list.Count!=positions.Count) { p.Add(where+": 'normals' must have as many numbers as 'positions' (one x, y, z per vertex), or be left out"); return; }
				if (!AllNumbers(list)) { p.Add(where+": a normal is not a number within ±"+MaxNumber.ToString("0")); return; }
			}
			OptionalVector(part, "pivot", 3, p, where);
			OptionalVector(part, "spin", 3, p, where);
			OptionalBool(part, "hidden", false, p, where);
			OptionalChoice(part, "tint", p, where, "plain", "tinted");
			OptionalFrames(part, "cols", p, where);
			OptionalFrames(part, "rows", p, where);
			// Stops before the submeshes when the problem list is already full, since nothing more
			// could be recorded.
			if (p.Full) return;  // the part's own checks already named it

			var submeshList = part["submeshes"] as JArray;
			if (submeshList==null) { p.Add(where+": 'submeshes' must be a list of colours, each with its triangles"); return; }
			submeshes += submeshList.Count;
			// Once the total passes the limit, this stops without adding a problem; the model-wide
			// check after the loop reports the overflow once, with the final total.
			if (submeshes>MaxSubmeshes) return;  // the model-wide limit names it once
			foreach (JToken item in submeshList)
			{
				var submesh = item as JObject;
				if (submesh==null) { p.Add(where+": a submesh must be an object with a colour and triangles"); return; }
				string color = Text(submesh["color"]);
				if (color==null || !Hex.IsMatch(color)) { p.Add(where+": a submesh's 'color' must be six hex digits (\"rrggbb\")"); return; }
				OptionalText(submesh, "material", MaxNameChars, p, where);
				// Indices are checked against this part's own vertex count: 4 vertices (12
				// position numbers) allow indices 0 to 3 only.
				string problem = Triangles(submesh["triangles"], count, ref triangles);
				if (problem!=null) { p.Add(where+": "+problem); return; }
				// Same as for submeshes: the model-wide check after the loop reports the triangle
				// total, so no message is added here.
				if (triangles>MaxTriangles) return;
			}
		}

		/// <summary>Validates one triangle list against its vertex count and totals it.</summary>
		private static string Triangles(JToken token, int vertices, ref int triangles)
		{
			var list = token as JArray;
			if (list==null) return "a submesh needs 'triangles', a list of vertex indices";
			if (list.Count%3!=0) return "a triangle list isn't whole triangles (its length must be a multiple of 3)";
			foreach (JToken index in list)
			{
				long value;
				if (!Whole(index, out value)) return "a triangle's indices must be whole numbers";
				// The index must lie in 0 to vertices-1; a part with no positions refuses every
				// index, so its triangle lists must be empty.
				if (value<0 || value>=vertices) return "a triangle points past the part's "+vertices+" vertices (index "+value+")";
			}
			// Totals are added only after the whole list passes, so a refused list does not count
			// toward the model-wide limit.
			triangles += list.Count/3;
			return null;
		}

		private static void CheckParents(Dictionary<string, string> parents, Problems p)
		{
			foreach (var pair in parents)
			{
				string parent = pair.Value;
				if (parent==null) continue;
				if (parent==pair.Key) { p.Add("part '"+pair.Key+"' is its own parent"); return; }
				// A parent must itself be a listed part; this is checked here, after every part is
				// read, so a part may name a parent listed later in the file.
				if (!parents.ContainsKey(parent)) { p.Add("part '"+pair.Key+"' hangs from '"+parent+"', which is not a part of the model"); return; }
				string up = parent;
				int guard = 0;
				while (up!=null)
				{
					// The guard bounds the walk: a cycle that does not pass through this part (two
					// others hanging from each other) would otherwise loop forever, so more steps
					// than there are parts means a loop.
					if (guard>parents.Count || up==pair.Key) { p.Add("part '"+pair.Key+"' hangs from itself through its parents"); return; }
					// TryGetValue sets up to null both for a root part and for a name that is
					// missing, so the walk ends at either.
					parents.TryGetValue(up, out up);
					guard++;
				}
			}
		}

		private static void CheckAnchors(JToken token, Problems p)
		{
			if (token==null || token.Type==JTokenType.Null) return;
			var anchors = token as JObject;
			if (anchors==null || anchors.Count>MaxListItems) { p.Add("'anchors' must be an object of at most "+MaxListItems+" named points"); return; }
			foreach (JProperty anchor in anchors.Properties())
			{
				if (anchor.Name.Length==0 || anchor.Name.Length>MaxNameChars || !Vector(anchor.Value, 3))
				{ p.Add("anchor '"+Clip(anchor.Name)+"' must be named (1 to "+MaxNameChars+" characters) and be three numbers within ±"+MaxNumber.ToString("0")); return; }
			}
		}

		private static void CheckVersion(JObject doc, string what, Problems p)
		{
			JToken version = doc["version"];
			// A missing version is accepted; 0 passes too, since only negatives and values over 1
			// are refused.
			if (version==null) return;
			long value;
			// A float such as 1.0 is refused because Whole accepts Integer tokens only.
			if (!Whole(version, out value) || value<0) { p.Add("'version' must be 1"); return; }
			if (value>1) p.Add(what+" version "+value+" is newer than this game reads (1)");
		}

		// ---- poses ----
		private static void CheckPoses(JObject doc, Problems p)
		{
			if (Text(doc["format"])!="nq-poses") { p.Add("not an nq-poses file (it needs \"format\": \"nq-poses\")"); return; }
			CheckVersion(doc, Poses, p);
			OptionalText(doc, "id", MaxNameChars, p);
			OptionalNumber(doc, "ease", p, 0, true, 1);
			JToken rows = doc["rows"];
			// The early return when the list is full keeps the row checks from running when
			// nothing more could be recorded.
			if (rows==null || rows.Type==JTokenType.Null || p.Full) return;  // absent rows read the defaults
			var map = rows as JObject;
			// Keys parse with the invariant culture.
			if (map==null || map.Count>MaxPoseRows) { p.Add("'rows' must be an object of at most "+MaxPoseRows+" rows, keyed by sprite row (\"1\", \"2\", ...)"); return; }
			foreach (JProperty property in map.Properties())
			{
				if (p.Full) return;
				int number;
				// NumberStyles.None allows digits only, so a sign, spaces or "1.0" are refused;
				// the key must then be no more than MaxFrame.
				if (!Int32.TryParse(property.Name, NumberStyles.None, CultureInfo.InvariantCulture, out number) || number>MaxFrame) { p.Add("rows: '"+Clip(property.Name)+"' is not a sprite row (a whole number 0 to "+MaxFrame+")"); return; }
				string where = "row "+number;
				var row = property.Value as JObject;
				if (row==null) { p.Add(where+" must be an object (a name, a base pose and columns)"); return; }
				OptionalText(row, "name", 500, p, where);
				OptionalNumber(row, "ease", p, 0, true, 1, where);
				OptionalNumber(row, "spin", p, -MaxNumber, true, at: where);
				OptionalBool(row, "glide", true, p, where);
				JToken baseToken = row["base"];
				if (baseToken!=null && baseToken.Type!=JTokenType.Null) CheckPose(baseToken, where+" base", p);
				JToken columns = row["columns"];
				if (columns!=null && columns.Type!=JTokenType.Null)
				{
					var list = columns as JArray;
					if (list==null || list.Count>MaxPoseColumns) { p.Add(where+": 'columns' must be a list of at most "+MaxPoseColumns+" poses"); return; }
					for (int i=0; i<list.Count && !p.Full; i++)
					{
						JToken column = list[i];
						// A column given as an Integer token reuses another column; any other
						// type, a float such as 2.0 included, is checked as a pose and so refused.
						if (column.Type==JTokenType.Integer)
						{
							long reuse;
							// The reused index must name a column of this same row: with 5
							// columns, 0 to 4. A column may name itself.
							if (!Whole(column, out reuse) || reuse<0 || reuse>=list.Count) p.Add(where+" column "+i+": a number reuses another column of the row (0 to "+(list.Count-1)+")");
						}
						else CheckPose(column, where+" column "+i, p);
					}
				}
			}
		}

		/// <summary>One pose map: keys are part names or the well-known metadata keys.</summary>
		private static void CheckPose(JToken token, string at, Problems p)
		{
			var pose = token as JObject;
			if (pose==null) { p.Add(at+": a pose must be an object (or, in 'columns', a number reusing another column)"); return; }
			int parts = 0;
			foreach (JProperty entry in pose.Properties())
			{
				if (p.Full) return;
				JToken value = entry.Value;
				// "show", "hide", "color" and "stun" are read as settings, so a part with one of
				// these names cannot be posed by name.
				switch (entry.Name)
				{
					case "show": case "hide":
						if (Names(value)) break;
						p.Add(at+": '"+entry.Name+"' must be a list of at most "+MaxPoseParts+" part names"); break;
					case "color":
						var color = value as JObject;
						if (color==null || color.Count>MaxPoseParts) { p.Add(at+": 'color' must be an object of material labels and their \"rrggbb\" colours"); break; }
						foreach (JProperty colour in color.Properties())
						{
							string colourText = Text(colour.Value);
							if (colour.Name.Length>MaxNameChars || colourText==null || !Hex.IsMatch(colourText))
							{ p.Add(at+": the colour for '"+Clip(colour.Name)+"' must be six hex digits (\"rrggbb\")"); break; }
						}
						break;
					case "stun":
						if (value.Type!=JTokenType.Boolean && value.Type!=JTokenType.Null) p.Add(at+": 'stun' must be true or false");
						break;
					default:
						if (entry.Name.Length==0 || entry.Name.Length>MaxNameChars) p.Add(at+": a part's name must be 1 to "+MaxNameChars+" characters");
						else if (++parts>MaxPoseParts) { p.Add(at+": more than "+MaxPoseParts+" parts in one pose"); return; }
						else CheckPartPose(value, at+" "+Clip(entry.Name), p);
						break;
				}
			}
		}

		private static void CheckPartPose(JToken token, string at, Problems p)
		{
			var part = token as JObject;
			if (part==null) { p.Add(at+": a part's pose must be an object ('at', 'turn', 'scale')"); return; }
			OptionalVector(part, "at", 3, p, at);
			OptionalVector(part, "turn", 3, p, at);
			OptionalNumber(part, "scale", p, -MaxNumber, true, at: at);
		}

		// ---- dressing ----
		private static void CheckDressing(JObject doc, Problems p)
		{
			if (Text(doc["format"])!="nq-scenery") { p.Add("not an nq-scenery file (it needs \"format\": \"nq-scenery\")"); return; }
			OptionalText(doc, "comment", 2000, p);
			JToken objects = doc["objects"], decor = doc["decor"];
			bool hasObjects = objects!=null && objects.Type!=JTokenType.Null;
			bool hasDecor = decor!=null && decor.Type!=JTokenType.Null;
			// A dressing with neither list, or with both set to null, is refused outright.
			if (!hasObjects && !hasDecor) { p.Add("a dressing needs 'objects', 'decor' or both"); return; }
			if (hasObjects)
			{
				var list = objects as JArray;
				if (list==null || list.Count>MaxDressingObjects) { p.Add("'objects' must be a list of at most "+MaxDressingObjects+" objects"); return; }
				for (int i=0; i<list.Count && !p.Full; i++)
				{
					var o = list[i] as JObject;
					if (o==null || !Name(o["actor"]) || !Name(o["model"]) || !Vector(o["at"], 2))
						p.Add("objects["+i+"] needs an 'actor', a 'model' (1 to "+MaxNameChars+" characters each) and 'at' (two numbers)");
				}
			}
			if (hasDecor)
			{
				var list = decor as JArray;
				if (list==null || list.Count>MaxDressingDecor) { p.Add("'decor' must be a list of at most "+MaxDressingDecor+" decorations"); return; }
				for (int i=0; i<list.Count && !p.Full; i++)
				{
					var d = list[i] as JObject;
					if (d==null || !Name(d["model"]) || !Vector(d["at"], 2) || !Size(d["size"]))
					{ p.Add("decor["+i+"] needs a 'model', 'at' (two numbers) and 'size' (one or two numbers above 0)"); continue; }
					OptionalNumber(d, "rotation", p, -MaxNumber, true, at: "decor["+i+"]");
				}
			}
		}

		/// <summary>A size: one or two numbers above 0.</summary>
		private static bool Size(JToken token)
		{
			var list = token as JArray;
			if (list==null || list.Count<1 || list.Count>2) return false;
			foreach (JToken number in list)
			{
				double value;
				if (!Number(number, out value) || value<=0) return false;
			}
			return true;
		}

		// ---- tokens ----
		private static string Text(JToken token)
		{
			return token==null || token.Type!=JTokenType.String ? null : (string)token;
		}

		private static bool Number(JToken token, out double value)
		{
			value = 0;
			// Only Float and Integer tokens count; a number written as a string is refused.
			if (token==null || (token.Type!=JTokenType.Float && token.Type!=JTokenType.Integer)) return false;
			// Value<double> can throw on an integer too large for conversion, and that counts as
			// not a number.
			try { value = token.Value<double>(); } catch (Exception) { return false; }
			// NaN and infinities are refused, and every number must lie within plus or minus
			// MaxNumber (10000).
			return !Double.IsNaN(value) && !Double.IsInfinity(value) && Math.Abs(value)<=MaxNumber;
		}

		/// <summary>A whole number from a Newtonsoft token: only an Integer token holding an Int64 or
		/// Int32 counts; a float, however whole-valued, does not.</summary>
		private static bool Whole(JToken token, out long value)
		{
			value = 0;
			if (token==null || token.Type!=JTokenType.Integer) return false;
			long asLong;
			int asInt;
			// A whole number that fits neither long nor int, held as another type, is refused by
			// the final return.
			if (((JValue)token).Value is long) { asLong = (long)((JValue)token).Value; value = asLong; return true; }
			if (((JValue)token).Value is int) { asInt = (int)((JValue)token).Value; value = asInt; return true; }
			return false;
		}

		private static bool AllNumbers(JArray list)
		{
			foreach (JToken token in list) { double value; if (!Number(token, out value)) return false; }
			return true;
		}

		/// <summary>A fixed-length list of ordinary numbers.</summary>
		private static bool Vector(JToken token, int count)
		{
			var list = token as JArray;
			return list!=null && list.Count==count && AllNumbers(list);
		}

		private static bool Name(JToken token)
		{
			string text = Text(token);
			return !String.IsNullOrEmpty(text) && text.Length<=MaxNameChars;
		}

		/// <summary>Null, or a list of names.</summary>
		private static bool Names(JToken token)
		{
			// A null list of names is allowed; token is never null here because it comes from a
			// property value.
			if (token.Type==JTokenType.Null) return true;
			var list = token as JArray;
			if (list==null || list.Count>MaxListItems) return false;
			foreach (JToken item in list) if (!Name(item)) return false;
			return true;
		}

		private static string Where(string at, string key)
		{
			return at==null ? "'"+key+"'" : at+": '"+key+"'";
		}

		private static void OptionalText(JObject o, string key, int maxChars, Problems p, string at = null)
		{
			JToken token = o[key];
			if (token==null || token.Type==JTokenType.Null) return;
			if (token.Type!=JTokenType.String || ((string)token).Length>maxChars) p.Add(Where(at, key)+" must be text of at most "+maxChars+" characters");
		}

		private static void OptionalNumber(JObject o, string key, Problems p, double min, bool minIncluded, double max = MaxNumber, string at = null)
		{
			JToken token = o[key];
			if (token==null) return;
			double value;
			// With minIncluded false the minimum itself is refused: radius 0 fails, 0.5 passes.
			// Absent is allowed; an explicit null is not, since Number refuses it.
			if (!Number(token, out value) || value>max || (minIncluded ? value<min : value<=min))
			{ Problems add = p; add.Add(Where(at, key)+" must be a number "+(minIncluded ? "from" : "above")+" "+min.ToString("0.##")+" "+(minIncluded ? "to" : "up to")+" "+max.ToString("0.##")); }
		}

		private static void OptionalBool(JObject o, string key, bool nullable, Problems p, string at = null)
		{
			JToken token = o[key];
			if (token==null || token.Type==JTokenType.Boolean || (nullable && token.Type==JTokenType.Null)) return;
			p.Add(Where(at, key)+" must be true or false");
		}

		private static void OptionalChoice(JObject o, string key, Problems p, string at, params string[] choices)
		{
			JToken token = o[key];
			if (token==null || token.Type==JTokenType.Null) return;
			// Text returns null for a non-string, and null is never among the choices, so any
			// non-string value is refused.
			if (Array.IndexOf(choices, Text(token))<0) p.Add(Where(at, key)+" must be \""+String.Join("\" or \"", choices)+"\"");
		}

		/// <summary>A fixed-length list of numbers, when present.</summary>
		private static void OptionalVector(JObject o, string key, int count, Problems p, string at = null)
		{
			JToken token = o[key];
			if (token==null || token.Type==JTokenType.Null) return;
			if (!Vector(token, count)) p.Add(Where(at, key)+" must be "+count+" numbers within ±"+MaxNumber.ToString("0"));
		}

		private static void OptionalFrames(JObject o, string key, Problems p, string at)
		{
			JToken token = o[key];
			if (token==null || token.Type==JTokenType.Null) return;
			// More than MaxPoseColumns entries is refused before the frames are read.
			bool ok; { var l = token as JArray; ok = l!=null && l.Count<=MaxPoseColumns; }
			if (ok) foreach (JToken frame in (JArray)token)
			{
				long value;
				// &= keeps scanning after a failure, but one problem message covers the whole
				// list.
				ok &= Whole(frame, out value) && value>=0 && value<=MaxFrame;
			}
			if (!ok) { Problems add = p; add.Add(Where(at, key)+" must be a list of at most "+MaxPoseColumns+" sprite "+(key=="cols" ? "columns" : "rows")+" (0 to "+MaxFrame+")"); }
		}

		/// <summary>Names in a message, bounded to 32 characters.</summary>
		private static string Clip(string text)
		{
			// 31 characters plus the ellipsis keep a clipped name at 32.
			return text.Length<=32 ? text : text.Substring(0, 31)+"…";
		}

		private static readonly Regex Hex = new Regex("^[0-9a-fA-F]{6}$", RegexOptions.CultureInvariant);
		private sealed class Problems
		{
			public readonly List<string> List = new List<string>();
			/// <summary>
			/// Once four problems are held, Add ignores more and the checks use Full to stop early.
			/// </summary>
			public bool Full { get { return List.Count >= MaxProblems; } }
			public void Add(string problem) { if (!Full) List.Add(problem); }
		}
	}
}
