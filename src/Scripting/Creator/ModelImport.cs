using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NoQuarter.Scripting.Creator
{
    /// <summary>
    /// Brings another 3D program's model into a NoQuarter asset: reads a Wavefront .obj (with
    /// its .mtl) and converts it into the shape the game reads, an nq-model; or reads an
    /// nq-model or nq-poses .json back as it was exported.
    ///
    /// A converted model is checked the way the game's reader checks one (ModelFiles.Check)
    /// and bounded the way the package is bounded.
    ///
    /// An OBJ keeps triangles grouped by a name, but no parts: so the reader groups the
    /// triangles by their object and group, and the writer assigns each group to one of the
    /// game's three parts by its name (a name with "head" in it is the head; one that says
    /// hand, fist, glove or the like is a hand, on the side its name says, else on the side
    /// where it lies). Anything else goes to the head.
    ///
    /// An OBJ has no up convention either, so the caller says whether the model is Z up and
    /// how many quarter turns it needs about Y.
    ///
    /// Anything that can't be read is refused together with why, rather than guessed at.
    /// </summary>
    public static class ModelImport
    {
        // What the reader reads before it gives up, in characters of text.
        public const int MaxObjChars = 16 * 1024 * 1024;
        public const int MaxJsonChars = 8 * 1024 * 1024;

        /// Grey: what a material whose MTL colour can't be read shows.
        public const string Grey = "c0c0c0";

        /// The height of the head's centre in the model's space.
        public const double HeadCentreY = 1.25;

        /// The width of the head in the model's space.
        public const double HeadWidth = 2d;

        /// The least cosine between two triangles' normals that are smoothed together.
        private const double CreaseCos = 0.5;

        private static int MaxModelBytes => PackageLimits.Protocol.MaxModelBytes;
        private static int MaxJsonDepth => PackageLimits.Protocol.MaxJsonDepth;

        /// The model read from an nq-model .json, or null and why it can't be read as one
        /// this game writes.
        public static JObject FromModelJson(string json, out string problem)
        {
            if (!ReadableText(json, MaxJsonChars, "3D model", out problem)) {
                return null;
            }
            var model = ModelFiles.Read("fighters", json, MaxJsonDepth, out var detail);
            if (model is null) {
                problem = "It isn't a 3D model this game reads (an nq-model .json, made with"
                    + " blender_export_nq_model.py): " + detail;
                return null;
            }
            // The size is checked after the game's reader accepts the model, so the message can
            // give a decimation target from its triangle count.
            var bytes = StoredBytes(model);
            if (bytes > MaxModelBytes) {
                problem = TooBig(bytes, CountTriangles(model));
                return null;
            }
            return model;
        }

        public static JObject PosesFromJson(string json, out string problem)
        {
            if (!ReadableText(json, MaxJsonChars, "poses", out problem)) {
                return null;
            }
            var poses = ModelFiles.Read("poses", json, MaxJsonDepth, out var detail);
            if (poses is null) {
                problem = "It isn't a poses file this game reads (an nq-poses .json): " + detail;
                return null;
            }
            // Poses are measured from StableJson.Write's text, with nothing added for a newline.
            var bytes = Encoding.UTF8.GetByteCount(StableJson.Write(poses));
            if (bytes > MaxModelBytes) {
                problem = $"The poses would be {Kb(bytes)}, over the {Kb(MaxModelBytes)} a 3D"
                    + " view file may be.";
                return null;
            }
            return poses;
        }

        /// <summary>
        /// Measures the JsonConvert text without indentation.
        /// </summary>
        public static int StoredBytes(JObject model) => Encoding.UTF8
            .GetByteCount(JsonConvert.SerializeObject(model, Formatting.None)) + 1;
        // The stored file text ends with one newline.

        /// The game's own reading of a part name: HandL, HandR, Hand (a hand on no side
        /// named), Head, or null for a name that says nothing the game would read.
        public static string PartFor(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) {
                return null;
            }
            // A set, so a word repeated in a name counts once.
            var words = Words(name).ToHashSet();
            var hand = false;
            var left = false;
            var right = false;
            foreach (var w in words) {
                switch (w) {
                    // Single letters count only as whole words: "HandL" splits into "hand" and
                    // "l", which set hand and left.
                    case "hand" or "fist" or "mitt" or "hands" or "glove" or "mitten":
                        hand = true;
                        break;
                    case "left" or "lft" or "l":
                        left = true;
                        break;
                    case "right" or "rt" or "r":
                        right = true;
                        break;
                    case "handl" or "lhand" or "lefthand" or "handleft":
                        hand = left = true;
                        break;
                    case "rhand" or "handr" or "righthand" or "handright":
                        hand = right = true;
                        break;
                }
            }
            if (hand) {
                // A hand named with both sides or neither is "Hand", whose side Builder decides by
                // position. "LeftRightHand" is "Hand".
                return left == right ? "Hand" : left ? "HandL" : "HandR";
            }
            // A hand word wins over "head": "HeadHand" is a hand.
            return words.Contains("head") ? "Head" : null;
        }

        /// A name's words, lower case: split at anything that isn't a letter or digit,
        /// between letters and digits (2ndHead), and where a capital starts a word (HandL).
        private static List<string> Words(string name)
        {
            var words = new List<string>();
            var current = new StringBuilder();
            void Flush()
            {
                if (current.Length > 0) {
                    words.Add(current.ToString().ToLowerInvariant());
                }
                current.Clear();
            }
            for (var i = 0; i < name.Length; i++) {
                var c = name[i];
                if (!char.IsLetterOrDigit(c)) {
                    Flush();
                    continue;
                }
                if (current.Length > 0) {
                    var prev = name[i - 1];
                    // A word ends where its letters change: with the digits (2nd), or going
                    // from lower into upper (HandL). A run of capitals is one word up to the
                    // capital that starts the next (HTMLHead).
                    var boundary = char.IsDigit(c) != char.IsDigit(prev);
                    // A capital after a lower-case letter starts a word: "HandL" gives "hand" and
                    // "l". A digit next to a letter does too: "2ndHead" gives "2", "nd" and
                    // "head".
                    boundary |= char.IsUpper(c) && char.IsLower(prev);
                    // In a run of capitals, the last one starts a new word when a lower-case
                    // letter follows: "HTMLHead" gives "html" and "head".
                    boundary |= char.IsUpper(c) && char.IsUpper(prev)
                        && i + 1 < name.Length && char.IsLower(name[i + 1]);
                    if (boundary) {
                        Flush();
                    }
                }
                current.Append(c);
            }
            Flush();
            return words;
        }

        /// The converted model, or null and why it can't be made into one.
        public static JObject FromObj(string objText, string mtlText, out string problem,
            int quarterTurns = 0, bool zUp = false)
        {
            if (!ReadableText(objText, MaxObjChars, "OBJ", out problem)) {
                return null;
            }
            var obj = new ObjFile();
            problem = obj.Read(objText);
            if (problem is not null) {
                return null;
            }
            // Any face read without error adds at least one triangle, so empty Corners means the
            // file had no 'f' lines.
            if (obj.Corners.Count == 0) {
                problem = obj.VertexCount == 0
                    ? "It isn't an OBJ model: it has no vertices ('v' lines). Export it from your"
                    + " 3D program as Wavefront (.obj)."
                    : "The OBJ has vertices but no faces ('f' lines), so there's nothing to show.";
                return null;
            }
            Dictionary<string, string> colours = null;
            // An MTL of only white space is taken as none and every submesh is Grey, unlike an
            // empty OBJ, which is refused.
            if (!string.IsNullOrWhiteSpace(mtlText)) {
                if (!ReadableText(mtlText, MaxJsonChars, "MTL", out problem)) {
                    return null;
                }
                colours = ReadMtl(mtlText);
            }
            // Brings any whole number of quarter turns into 0-3, negatives included: -1 becomes 3
            // and 5 becomes 1, so ToModel never loops more than three times.
            return new Builder(obj, colours, ((quarterTurns % 4) + 4) % 4, zUp).Build(out problem);
        }

        /// Text a reader should use: not binary, and not too big to handle.
        private static bool ReadableText(string text, int maxChars, string what, out string problem)
        {
            problem = null;
            // Text of only white space counts as empty.
            if (string.IsNullOrWhiteSpace(text)) {
                problem = "The " + what + " file is empty.";
                return false;
            }
            if (text.Length > maxChars) {
                problem = $"The {what} file is {Kb(text.Length)}; at most {Kb(maxChars)} is read."
                    + " Make the model simpler (decimate it) and export it again.";
                return false;
            }
            var suspect = 0;
            // Only the first 8192 characters are looked at. A NUL or U+FFFD scores 16 and another
            // control character 1. More than 16 refuses the text, so two NULs or 17 stray control
            // characters are enough, while a single NUL passes.
            var sniff = Math.Min(text.Length, 8192);
            for (var i = 0; i < sniff; i++) {
                var c = text[i];
                if (c == 0 || c == '\uFFFD') {
                    suspect += 16;
                } else if (c < 32 && c is not ('\t' or '\n' or '\r' or '\f' or '\v')) {
                    suspect++;
                }
            }
            if (suspect > 16) {
                problem = what == "OBJ"
                    ? "That's a binary file, not an OBJ. Export the model as Wavefront (.obj), a"
                    + " text file."
                    : "That's a binary file, not a " + what + " text file.";
                return false;
            }
            return true;
        }

        /// material -> colour: the Kd colour (0-1) as RGB hex, or null where a material has
        /// no Kd to give. Only Kd is read.
        private static Dictionary<string, string> ReadMtl(string text)
        {
            var colours = new Dictionary<string, string>(StringComparer.Ordinal);
            string current = null;
            foreach (var line in Lines(text)) {
                var raw = Uncomment(line);
                if (raw.Length == 0) {
                    continue;
                }
                var key = Keyword(raw, out var rest);
                if (key == "newmtl") {
                    current = rest;
                    // A repeated newmtl keeps the colour the earlier one set. A material with no
                    // readable Kd stays null and shows Grey.
                    if (!colours.ContainsKey(current)) {
                        colours[current] = null;
                    }
                } else if (key == "kd" && current is not null) {
                    var f = rest.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (f.Length >= 3 && Number(f[0], out var r) && Number(f[1], out var g)
                        && Number(f[2], out var b)) {
                        // A Kd before any newmtl, or with fewer than three numbers, is skipped. A
                        // later Kd for the same material replaces an earlier one.
                        colours[current] = Hex(r) + Hex(g) + Hex(b);
                    }
                }
            }
            return colours;
        }

        /// <summary>
        /// The value is clamped to 0-1, then rounded half to even: 1.2 gives "ff", -0.1 gives "00",
        /// and 0.5 gives 127.5, which becomes 128, "80".
        /// </summary>
        private static string Hex(double v) => ((int)Math.Round(Math.Max(0, Math.Min(1, v)) * 255))
            .ToString("x2", CultureInfo.InvariantCulture);

        private static IEnumerable<string> Lines(string text)
        {
            var start = 0;
            while (start < text.Length) {
                // Lines split only at '\n'. A '\r' left at a line's end is removed by Uncomment's
                // Trim. Text ending in a newline yields no empty last line.
                var end = text.IndexOf('\n', start);
                if (end < 0) {
                    end = text.Length;
                }
                yield return text.Substring(start, end - start);
                start = end + 1;
            }
        }

        /// the line with its comment cut off and its space around it cut off too
        private static string Uncomment(string line)
        {
            var hash = line.IndexOf('#');
            // Everything from the first '#' on is cut, including a '#' inside a name.
            return (hash >= 0 ? line.Substring(0, hash) : line).Trim();
        }

        /// "kd 0.1 0.2 0.3" -> ("kd", "0.1 0.2 0.3")
        private static string Keyword(string line, out string rest)
        {
            var i = 0;
            while (i < line.Length && !char.IsWhiteSpace(line[i])) {
                i++;
            }
            rest = i < line.Length ? line.Substring(i).Trim() : "";
            // Only the keyword is lower-cased, so "Kd" and "KD" match while names in rest keep
            // their case.
            return line.Substring(0, i).ToLowerInvariant();
        }

        /// <summary>
        /// TryParse with the invariant culture accepts "NaN" and "Infinity"; both are refused here.
        /// </summary>
        private static bool Number(string s, out double v) =>
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
            && !double.IsNaN(v) && !double.IsInfinity(v);

        /// How many triangles a model has, for a message about one too big.
        private static int CountTriangles(JObject model)
        {
            var n = 0;
            foreach (var p in (model["parts"] as JArray)?.OfType<JObject>()
                ?? Enumerable.Empty<JObject>()) {
                foreach (var s in (p["submeshes"] as JArray)?.OfType<JObject>()
                    ?? Enumerable.Empty<JObject>()) {
                    n += ((s["triangles"] as JArray)?.Count ?? 0) / 3;
                }
            }
            return n;
        }

        /// A message for a model too big: how big it is, what one may be, and how many
        /// triangles it should be decimated to - its triangles scaled to the room there is,
        /// less a tenth, rounded down to hundreds.
        private static string TooBig(int bytes, int triangles, bool about = false)
        {
            // The product is taken in long because triangles times MaxModelBytes can pass int. For
            // example, 50,000 triangles at twice the allowed size gives 50,000 * 0.9 / 2 = 22,500.
            // The result is never below 100.
            var maxT = Math.Max(100, (int)((long)triangles * MaxModelBytes * 9 / 10 / Math.Max(1, bytes)) / 100 * 100);
            return string.Create(CultureInfo.InvariantCulture,
                $"The model is too big: {(about ? "about " : "")}{Kb(bytes)} as a 3D model"
                + $" ({triangles:N0} triangles), and one may be at most {Kb(MaxModelBytes)}."
                + $" Decimate it to under {maxT:N0} triangles (in Blender: a Decimate modifier)"
                + $" and export it again.");
        }

        /// <summary>
        /// Under 1 MiB the size rounds up to whole KB: 1 byte shows "1 KB" and 1,536 bytes show "2
        /// KB". From 1 MiB up it shows MB to one decimal: 1,572,864 bytes show "1.5 MB".
        /// </summary>
        private static string Kb(long bytes) => bytes < 1024 * 1024
            ? ((bytes + 1023) / 1024).ToString(CultureInfo.InvariantCulture) + " KB"
            : (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";

        /// The .obj file's contents as triangles grouped by a name (its 'o' then 'g') and a
        /// material (its 'usemtl'), with the polygons fanned into triangles. A face corner is
        /// "vertex/texture/normal"; only the vertex and the normal are read, the texture
        /// coordinate is ignored.
        private sealed class ObjFile
        {
            /// positions, 3 numbers per vertex in the file's own space; normals likewise.
            public readonly List<double> Positions = new List<double>();
            public readonly List<double> Normals = new List<double>();
            public int VertexCount => Positions.Count / 3;

            /// the face corners: index into the vertices and into the normals (-1: none),
            /// 3 to a triangle
            public readonly List<(int Vertex, int Normal)> Corners = new List<(int, int)>();
            public readonly List<int> TriangleGroup = new List<int>();
            public readonly List<int> TriangleMaterial = new List<int>();
            public readonly List<(string Object, string Group)> Groups = new List<(string, string)>();
            public readonly List<string> Materials = new List<string>();

            public string Read(string text)
            {
                var groupIndex = new Dictionary<(string, string), int>();
                var materialIndex = new Dictionary<string, int>(StringComparer.Ordinal);
                var objectName = "";
                var group = "";
                var material = "";
                var line = 0;
                var corners = new List<(int, int)>();
                foreach (var source in Lines(text)) {
                    line++;
                    var l = Uncomment(source);
                    if (l.Length == 0) {
                        continue;
                    }
                    var key = Keyword(l, out var rest);
                    switch (key) {
                        case "v":
                        case "vn": {
                            // Read with the invariant culture, whatever the machine's
                            // decimal separator.
                            var p = rest.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                            if (p.Length < 3 || !Number(p[0], out var a) || !Number(p[1], out var b)
                                || !Number(p[2], out var c)) {
                                return $"Line {line} of the OBJ: a '{key}' line needs three"
                                    + $" numbers (it says \"{Short(l)}\").";
                            }
                            var list = key == "v" ? Positions : Normals;
                            list.Add(a);
                            list.Add(b);
                            list.Add(c);
                            break;
                        }
                        case "f": {
                            corners.Clear();
                            var parts = rest.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                            for (var i = 0; i < parts.Length; i++) {
                                var refs = parts[i].Split('/');
                                if (!Index(refs[0], VertexCount, out var v)) {
                                    return $"Line {line} of the OBJ: the face corner \"{Short(parts[i])}\""
                                        + " doesn't name a vertex.";
                                }
                                // "1//2" splits into "1", "" and "2", so the normal is read; "1/2"
                                // and "1" have no normal and keep -1. An empty vertex part, as in
                                // "/1", fails.
                                var n = -1;
                                if (refs.Length >= 3 && refs[2].Length > 0
                                    && !Index(refs[2], Normals.Count / 3, out n)) {
                                    return $"Line {line} of the OBJ: the face corner \"{Short(parts[i])}\""
                                        + " doesn't name a normal.";
                                }
                                corners.Add((v, n));
                            }
                            if (corners.Count < 3) {
                                return $"Line {line} of the OBJ: a face needs at least three"
                                    + " corners.";
                            }
                            // Groups are keyed by the object and group pair together, so one 'g'
                            // name under two objects makes two groups. An 'o' line resets the
                            // group to "".
                            var gk = (objectName, group);
                            if (!groupIndex.TryGetValue(gk, out var g)) {
                                g = Groups.Count;
                                groupIndex[gk] = g;
                                Groups.Add(gk);
                            }
                            if (!materialIndex.TryGetValue(material, out var m)) {
                                m = Materials.Count;
                                materialIndex[material] = m;
                                Materials.Add(material);
                            }
                            // A polygon's corners go round it: fan it from the first.
                            for (var i = 1; i + 1 < corners.Count; i++) {
                                // A polygon with k corners gives k - 2 triangles: a pentagon gives
                                // (0, 1, 2), (0, 2, 3) and (0, 3, 4), each tagged with the
                                // polygon's group and material.
                                Corners.Add(corners[0]);
                                Corners.Add(corners[i]);
                                Corners.Add(corners[i + 1]);
                                TriangleGroup.Add(g);
                                TriangleMaterial.Add(m);
                            }
                            break;
                        }
                        case "o":
                            objectName = rest;
                            group = "";
                            break;
                        case "g":
                            group = rest;
                            break;
                        case "usemtl":
                            material = rest;
                            break;
                        // mtllib is the MTL's filename, which the caller supplies as text.
                    }
                }
                var vertices = VertexCount;
                var normals = Normals.Count / 3;
                // A positive index may name a vertex declared further on, so the range is checked
                // only once every line is read. A corner with no normal holds -1, which always
                // passes.
                foreach (var (v, n) in Corners) {
                    if (v >= vertices) {
                        return $"A face of the OBJ uses vertex {v + 1}, but it has only"
                            + $" {vertices}.";
                    }
                    if (n >= normals) {
                        return $"A face of the OBJ uses normal {n + 1}, but it has only {normals}.";
                    }
                }
                return null;
            }

            /// An OBJ index (1-based, or negative to count back from the end), or false for
            /// 0, for what isn't a number, or for one counting back past the start.
            private static bool Index(string s, int count, out int index)
            {
                index = -1;
                if (!int.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture,
                        out var i) || i == 0) {
                    return false;
                }
                // Negative indices count back from the vertices or normals read so far: -1 is the
                // last one read, and 3 is index 2.
                index = i > 0 ? i - 1 : count + i;
                return index >= 0;
            }

            private static string Short(string s) => s.Length > 40 ? s.Substring(0, 40) + "…" : s;
        }

        /// <summary>Builds the nq-model: each of the file's groups is assigned to one of the
        /// game's three parts by its name, its triangles are re-wound, the parts are scaled
        /// and centred together in the game's coordinates, and the result is checked the way
        /// the game checks a model before it takes it.</summary>
        private sealed class Builder
        {
            private static readonly IReadOnlyList<string> PartNames = new[] { "Head", "HandL", "HandR" };

            private readonly ObjFile obj;
            private readonly Dictionary<string, string> colours;
            private readonly int turns;
            private readonly bool zUp;

            // per vertex and per normal, in the model's space (y up): the normals unit length,
            // or NaN for none
            private double[] p;
            private double[] n;

            public Builder(ObjFile obj, Dictionary<string, string> colours, int turns, bool zUp)
            {
                this.obj = obj;
                this.colours = colours;
                this.turns = turns;
                this.zUp = zUp;
            }

            /// a position or direction as the file has it -> the model's space: Z up turned to
            /// Y up, mirrored in x, then turned about Y by the quarter turns asked for.
            private void ToModel(double x, double y, double z, out double ox, out double oy,
                out double oz)
            {
                // Z up to Y up: a point at z = 1 goes to y = 1, and one at y = 1 goes to z = -1.
                if (this.zUp) {
                    (y, z) = (z, -y);
                }
                // The OBJ's handedness to the game's: a mirror in x.
                x = -x;
                // Each quarter turn maps (x, z) to (z, -x): (1, 0, 0) becomes (0, 0, -1) after one
                // turn. Directions are turned the same way as positions.
                for (var i = 0; i < this.turns; i++) {
                    (x, z) = (z, -x);
                }
                (ox, oy, oz) = (x, y, z);
            }

            public JObject Build(out string problem)
            {
                problem = null;
                var vertices = this.obj.VertexCount;
                this.p = new double[vertices * 3];
                for (var i = 0; i < vertices; i++) {
                    ToModel(this.obj.Positions[3 * i], this.obj.Positions[3 * i + 1],
                        this.obj.Positions[3 * i + 2], out this.p[3 * i], out this.p[3 * i + 1],
                        out this.p[3 * i + 2]);
                }
                var normals = this.obj.Normals.Count / 3;
                this.n = new double[normals * 3];
                for (var i = 0; i < normals; i++) {
                    ToModel(this.obj.Normals[3 * i], this.obj.Normals[3 * i + 1],
                        this.obj.Normals[3 * i + 2], out var x, out var y, out var z);
                    var length = Math.Sqrt(x * x + y * y + z * z);
                    if (length < 1e-12) {
                        // A zero normal has no direction: it counts as none, and the corners
                        // using it are smoothed from their triangles instead.
                        x = y = z = double.NaN;
                    } else {
                        x /= length;
                        y /= length;
                        z /= length;
                    }
                    this.n[3 * i] = x;
                    this.n[3 * i + 1] = y;
                    this.n[3 * i + 2] = z;
                }

                var triangles = this.obj.TriangleGroup.Count;
                // A copy, so the swaps below change this array and never obj.Corners.
                var corners = this.obj.Corners.ToArray();
                // The model-space normal of each triangle, as wound after re-winding.
                var tri = new double[triangles * 3];
                // triangles with next to no area carry no surface and are left out
                var usable = new bool[triangles];

                // The span of all the vertices, which the area test is measured against.
                Extent(this.p, out var lo, out var hi);
                // Measured over every vertex in the file, used by a face or not. !(span > 0) also
                // catches a file with a single vertex.
                var span = Math.Max(hi[0] - lo[0], Math.Max(hi[1] - lo[1], hi[2] - lo[2]));
                if (!(span > 0)) {
                    problem = "The OBJ's vertices are all at one point: there's no shape to show.";
                    return null;
                }
                // The test below compares the squared length of the cross product, which is twice
                // the triangle's area, with this value. For a model 2 across, epsilon is 4e-14, so
                // a triangle is kept when its cross product is longer than 2e-7.
                var epsilon = span * span * 1e-14;

                var kept = 0;
                for (var t = 0; t < triangles; t++) {
                    var (a, b, c) = (corners[3 * t], corners[3 * t + 1], corners[3 * t + 2]);
                    // Turned over unless its corners' normals say its face already leans
                    // their way.
                    this.Cross(a.Vertex, b.Vertex, c.Vertex, out var gx, out var gy, out var gz);
                    var promised = this.HasNormal(a.Normal) && this.HasNormal(b.Normal)
                        && this.HasNormal(c.Normal);
                    bool wrong;
                    if (promised) {
                        var ox = this.n[3 * a.Normal] + this.n[3 * b.Normal] + this.n[3 * c.Normal];
                        var oy = this.n[3 * a.Normal + 1] + this.n[3 * b.Normal + 1]
                            + this.n[3 * c.Normal + 1];
                        var oz = this.n[3 * a.Normal + 2] + this.n[3 * b.Normal + 2]
                            + this.n[3 * c.Normal + 2];
                        // Only the sign of the dot product matters, so the three corner normals
                        // are summed without normalising. A triangle is swapped only when its face
                        // points more than 90 degrees away from that sum.
                        wrong = gx * ox + gy * oy + gz * oz < 0;
                    } else {
                        // With no normals to compare against, the triangle is always swapped. The
                        // mirror in x in ToModel reverses every triangle's winding, so swapping
                        // restores the order the file gave.
                        wrong = true;
                    }
                    if (wrong) {
                        // Turning the triangle over turns its normal with it.
                        (corners[3 * t + 1], corners[3 * t + 2]) = (corners[3 * t + 2],
                            corners[3 * t + 1]);
                        gx = -gx;
                        gy = -gy;
                        gz = -gz;
                    }
                    tri[3 * t] = gx;
                    tri[3 * t + 1] = gy;
                    tri[3 * t + 2] = gz;
                    // Swapping the winding only negates the cross product, so its length, and
                    // whether the triangle is kept, are the same either way.
                    usable[t] = gx * gx + gy * gy + gz * gz > epsilon;
                    if (usable[t]) {
                        kept++;
                    }
                }
                if (kept == 0) {
                    problem = "Every face of the OBJ is flat to a line: there's no surface to"
                        + " show.";
                    return null;
                }

                // Which part each group is: by its group name, else its object name; a hand
                // whose name gives no side goes by where its triangles lie (right of the
                // centre, the right hand); anything else is the head.
                var byGroup = new int[this.obj.Groups.Count];
                var centroidX = new double[this.obj.Groups.Count];
                var groupTriangles = new int[this.obj.Groups.Count];
                for (var t = 0; t < triangles; t++) {
                    if (!usable[t]) {
                        continue;
                    }
                    var g = this.obj.TriangleGroup[t];
                    for (var i = 0; i < 3; i++) {
                        // Sums the model-space x of every corner of the group's kept triangles.
                        // groupTriangles is raised by 3 per triangle, so the quotient below is the
                        // mean corner x.
                        centroidX[g] += this.p[3 * corners[3 * t + i].Vertex];
                    }
                    groupTriangles[g] += 3;
                }
                for (var g = 0; g < this.obj.Groups.Count; g++) {
                    var (o, gp) = this.obj.Groups[g];
                    // The group name wins over the object name. A name PartFor reads nothing from
                    // makes the group part 0, the head.
                    var named = PartFor(gp) ?? PartFor(o);
                    // The indices are 0 Head, 1 HandL, 2 HandR, matching PartNames. A side-less
                    // hand whose corners average above x = 0 (after the mirror and turns, before
                    // the centring) is HandR. At or below 0, or with no kept triangles, it is
                    // HandL.
                    byGroup[g] = named == "HandL" ? 1 : named == "HandR" ? 2
                        : named == "Hand" ? (groupTriangles[g] > 0 && centroidX[g] / groupTriangles[g] > 0 ? 2 : 1)
                        : 0;
                }

                var anyHead = false;
                for (var t = 0; t < triangles && !anyHead; t++) {
                    // With no kept head triangle, the bounds below cover every kept triangle
                    // instead.
                    anyHead = usable[t] && byGroup[this.obj.TriangleGroup[t]] == 0;
                }

                // The scale: the head (or, with no head, the whole model) is made 2 across at
                // its largest, and everything is moved so that its centre sits at the head's
                // centre.
                var lo2 = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
                var hi2 = new[] { double.MinValue, double.MinValue, double.MinValue };
                for (var t = 0; t < triangles; t++) {
                    // Only kept triangles' corners count, so unused vertices and degenerate faces
                    // don't widen the head.
                    if (!usable[t] || (anyHead && byGroup[this.obj.TriangleGroup[t]] != 0)) {
                        continue;
                    }
                    for (var i = 0; i < 3; i++) {
                        var v = corners[3 * t + i].Vertex;
                        for (var axis = 0; axis < 3; axis++) {
                            lo2[axis] = Math.Min(lo2[axis], this.p[3 * v + axis]);
                            hi2[axis] = Math.Max(hi2[axis], this.p[3 * v + axis]);
                        }
                    }
                }
                var span1 = Math.Max(hi2[0] - lo2[0], Math.Max(hi2[1] - lo2[1], hi2[2] - lo2[2]));
                if (!(span1 > 0)) {
                    // This happens when every counted corner sits at one point. The whole model's
                    // span is known to be above 0 by this point.
                    span1 = span; // no extent at all: scale by the whole model's.
                }
                // The largest axis of those bounds is scaled to 2: a head 0.5 across gets a scale
                // of 4 and ends 2 across.
                var gscale = 2.0 / span1;
                // The bounds' centre goes to (0, HeadCentreY, 0). A vertex at c0 + (0.25, 0, 0)
                // with scale 4 lands at (1, 1.25, 0).
                var c0 = new[] { (lo2[0] + hi2[0]) / 2, (lo2[1] + hi2[1]) / 2, (lo2[2] + hi2[2]) / 2 };
                var c1 = new[] { 0d, HeadCentreY, 0d };

                // Only where some triangle's corners lack normals: which triangles each vertex
                // is in, to smooth those corners' normals from.
                int[] incidenceStart = null;
                int[] incidenceAround = null;
                // Incidence lists are built once, at the first kept triangle lacking a normal.
                // Smooth is only reached for such triangles, so the lists exist whenever it runs.
                for (var t = 0; t < triangles; t++) {
                    if (!usable[t]) {
                        continue;
                    }
                    var (a, b, c) = (corners[3 * t], corners[3 * t + 1], corners[3 * t + 2]);
                    if (!this.HasNormal(a.Normal) || !this.HasNormal(b.Normal)
                        || !this.HasNormal(c.Normal)) {
                        Incidence(corners, usable, vertices, out incidenceStart,
                            out incidenceAround);
                        break;
                    }
                }

                var builds = new PartBuild[3];
                for (var i = 0; i < 3; i++) {
                    builds[i] = new PartBuild(PartNames[i]);
                }
                for (var t = 0; t < triangles; t++) {
                    if (!usable[t]) {
                        continue;
                    }
                    var part = builds[byGroup[this.obj.TriangleGroup[t]]];
                    var (a, b, c) = (corners[3 * t], corners[3 * t + 1], corners[3 * t + 2]);
                    // This is true when all three corners carry usable file normals, and those are
                    // used as given; otherwise each corner's normal is smoothed from the triangles
                    // around its vertex.
                    var flat = this.HasNormal(a.Normal) && this.HasNormal(b.Normal)
                        && this.HasNormal(c.Normal);
                    var into = part.Triangles(this.obj.TriangleMaterial[t]);
                    for (var i = 0; i < 3; i++) {
                        var corner = corners[3 * t + i];
                        double sx, sy, sz;
                        (int, int, int) key;
                        if (flat) {
                            (sx, sy, sz) = (this.n[3 * corner.Normal], this.n[3 * corner.Normal + 1],
                                this.n[3 * corner.Normal + 2]);
                            // Corners with file normals share an output vertex only when they
                            // share both the OBJ vertex and the normal index.
                            key = (corner.Vertex, corner.Normal, 0);
                        } else {
                            Smooth(t, corner.Vertex, tri, incidenceStart, incidenceAround,
                                out sx, out sy, out sz);
                            // Smoothed corners are keyed by the normal rounded to steps of 1/64
                            // per axis, each axis shifted to 0-128 in base 129. For example, (0,
                            // 1, 0) gives 64*16641 + 128*129 + 64 = 1,081,600. The largest key is
                            // 2,146,688, which fits an int. Normal index -1 keeps these keys apart
                            // from corners that use file normals.
                            key = (corner.Vertex, -1, Quantize(sx, sy, sz));
                        }
                        // Index belongs to one part, so an OBJ vertex used by two parts is written
                        // once in each.
                        if (!part.Index.TryGetValue(key, out var v)) {
                            v = part.Count;
                            part.Index[key] = v;
                            for (var axis = 0; axis < 3; axis++) {
                                part.Positions.Add((this.p[3 * corner.Vertex + axis] - c0[axis]) * gscale
                                    + c1[axis]);
                            }
                            // A quantized key keeps the exact normal of the first corner that
                            // reached it; later corners that round to the same key reuse that
                            // vertex and its normal.
                            part.Normals.Add(sx);
                            part.Normals.Add(sy);
                            part.Normals.Add(sz);
                        }
                        into.Add(v);
                    }
                }

                var totalVertices = builds.Sum(x => x.Count);
                var totalTriangles = builds.Sum(x => x.TriangleCount);
                foreach (var build in builds) {
                    // A part may have at most 65535 vertices.
                    if (build.Count > 65535) {
                        // Target scales the model's triangles by cap / have and takes a tenth off,
                        // rounding down to hundreds with a floor of 100. 100,000 triangles with
                        // 80,000 vertices in a part gives 100,000 * 0.9 * 65535 / 80,000 = 73,726,
                        // so 73,700.
                        problem = string.Create(CultureInfo.InvariantCulture,
                            $"The model's {Describe(build.Name)} has {build.Count:N0} vertices, over"
                            + $" the {65535:N0} one part may have. Decimate it to under"
                            + $" {Target(totalTriangles, build.Count, 65535):N0} triangles and"
                            + $" export it again.");
                        return null;
                    }
                }
                // Materials are counted per part, so one OBJ material used by both hands counts
                // twice.
                if (builds.Sum(x => x.MaterialCount) > 256) {
                    problem = $"The model uses {builds.Sum(x => x.MaterialCount)} materials, over the"
                        + $" {256} it may have. Join materials of the same colour and export it"
                        + $" again.";
                    return null;
                }
                // A rough estimate of the file's size, about 48 bytes a vertex and 18 a
                // triangle: one past three times what a model may be, or past these counts, is
                // refused before it's written.
                var worst = (long)(48 * totalVertices + 18 * totalTriangles);
                // For example, 100,000 vertices and 150,000 triangles estimate to 4,800,000 +
                // 2,700,000 = 7,500,000 bytes. Either count cap alone also refuses the model.
                if (totalVertices > 131072 || totalTriangles > 262144
                    || worst > 3L * MaxModelBytes) {
                    problem = TooBig((int)Math.Min(int.MaxValue, worst), totalTriangles, about: true);
                    return null;
                }

                // After scaling, the head is 2 across at its largest, so the Face anchor lies 1
                // along z from the head's centre, half that width.
                var model = new JObject {
                    ["format"] = "nq-model",
                    ["version"] = 1,
                    ["radius"] = 1.0,
                    ["anchors"] = new JObject {
                        ["Face"] = new JArray { 0.0, HeadCentreY, 1.0 },
                    },
                };
                var parts = new JArray();
                foreach (var build in builds) {
                    // A part with no vertices is left out, so a model whose every group is a hand
                    // has no Head part.
                    if (build.Count > 0) {
                        parts.Add(build.ToJson(this.obj.Materials, this.colours));
                    }
                }
                model["parts"] = parts;
                // Checked the way the game's reader checks a model.
                var reported = ModelFiles.Check("fighters", model);
                // Only the first thing the check reports is given back.
                if (reported.Count > 0) {
                    problem = "The converted model doesn't pass the game's checks: " + reported[0];
                    return null;
                }
                // The estimate above only screens out the far too big; this is the exact size of
                // the stored text.
                var bytes = StoredBytes(model);
                if (bytes > MaxModelBytes) {
                    problem = TooBig(bytes, totalTriangles);
                    return null;
                }
                return model;
            }

            private bool HasNormal(int index) => index >= 0 && !double.IsNaN(this.n[3 * index]);

            private void Cross(int a, int b, int c, out double x, out double y, out double z)
            {
                var (ax, ay, az) = (this.p[3 * a], this.p[3 * a + 1], this.p[3 * a + 2]);
                var dx = this.p[3 * b] - ax;
                var dy = this.p[3 * b + 1] - ay;
                var dz = this.p[3 * b + 2] - az;
                var ex = this.p[3 * c] - ax;
                var ey = this.p[3 * c + 1] - ay;
                var ez = this.p[3 * c + 2] - az;
                // (b - a) x (c - a): its length is twice the triangle's area, and its direction
                // follows the winding a, b, c by the right-hand rule.
                x = dy * ez - dz * ey;
                y = dz * ex - dx * ez;
                z = dx * ey - dy * ex;
            }

            /// Every kept triangle each vertex is used by, in lists packed end to end:
            /// vertex v's are around[start[v]..start[v + 1]].
            private static void Incidence((int Vertex, int Normal)[] corners, bool[] keep,
                int vertices, out int[] start, out int[] around)
            {
                start = new int[vertices + 1];
                for (var t = 0; t < keep.Length; t++) {
                    if (!keep[t]) {
                        continue;
                    }
                    for (var i = 0; i < 3; i++) {
                        // Counts are stored one slot up, so the running sum below makes start[v]
                        // the first slot of vertex v. Counts [2, 1, 3] become start [0, 2, 3, 6].
                        start[corners[3 * t + i].Vertex + 1]++;
                    }
                }
                for (var v = 0; v < vertices; v++) {
                    start[v + 1] += start[v];
                }
                around = new int[start[vertices]];
                // A copy of start, so start keeps each list's beginning while fill moves through
                // it.
                var fill = (int[])start.Clone();
                for (var t = 0; t < keep.Length; t++) {
                    if (!keep[t]) {
                        continue;
                    }
                    for (var i = 0; i < 3; i++) {
                        around[fill[corners[3 * t + i].Vertex]++] = t;
                    }
                }
            }

            /// t's normal at vertex v, unit length: the sum of the normals of every triangle
            /// touching v that leans within CreaseCos of t's own; t's own normal where the
            /// triangles weren't listed or v is in more than 256.
            private static void Smooth(int t, int v, double[] tri, int[] start, int[] around,
                out double x, out double y, out double z)
            {
                var a = tri[3 * t];
                var b = tri[3 * t + 1];
                var c = tri[3 * t + 2];
                var length = Math.Sqrt(a * a + b * b + c * c);
                x = a;
                y = b;
                z = c;
                // The span counts one entry per corner of a kept triangle that uses v. Past 256
                // entries, or with no lists built, the triangle's own normal is used unsmoothed.
                if (start is not null && start[v + 1] - start[v] <= 256) {
                    x = y = z = 0d;
                    for (var i = start[v]; i < start[v + 1]; i++) {
                        var u = around[i];
                        var nx = tri[3 * u];
                        var ny = tri[3 * u + 1];
                        var nz = tri[3 * u + 2];
                        var other = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                        // Written as "not below" with unnormalised normals: a neighbour counts
                        // when its angle to t is 60 degrees or less (CreaseCos 0.5). t itself, at
                        // 0 degrees, is always summed. Larger triangles pull the result further,
                        // since their normals are longer.
                        if (!(a * nx + b * ny + c * nz < CreaseCos * length * other)) {
                            x += nx;
                            y += ny;
                            z += nz;
                        }
                    }
                }
                // m is never zero: t's own normal is in the sum, and every other term lies within
                // 60 degrees of it, so the sum has a positive component along t's normal.
                var m = Math.Sqrt(x * x + y * y + z * z);
                x /= m;
                y /= m;
                z /= m;
            }

            /// A unit normal as one number, each axis in 129 steps: corners smoothed to the
            /// same normal share a vertex.
            private static int Quantize(double x, double y, double z) =>
                ((int)Math.Round(x * 64) + 64) * 129 * 129 + ((int)Math.Round(y * 64) + 64) * 129
                + (int)Math.Round(z * 64) + 64;

            private static void Extent(double[] p, out double[] lo, out double[] hi)
            {
                lo = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
                hi = new[] { double.MinValue, double.MinValue, double.MinValue };
                for (var i = 0; i < p.Length; i += 3) {
                    for (var axis = 0; axis < 3; axis++) {
                        lo[axis] = Math.Min(lo[axis], p[i + axis]);
                        hi[axis] = Math.Max(hi[axis], p[i + axis]);
                    }
                }
            }

            private static string Describe(string part) => part == "Head" ? "head"
                : part == "HandL" ? "left hand" : "right hand";

            /// How many triangles the model should be decimated to for a part with have
            /// vertices to come under cap.
            private static int Target(int triangles, int have, int cap) =>
                Math.Max(100, (int)(triangles * 0.9 * cap / Math.Max(1, have)) / 100 * 100);
        }

        /// <summary>A part being built: its vertices, and its triangles by material, one
        /// submesh for each OBJ material its triangles use.</summary>
        private sealed class PartBuild
        {
            public readonly string Name;
            public readonly List<double> Positions = new List<double>();
            public readonly List<double> Normals = new List<double>();
            public readonly Dictionary<(int, int, int), int> Index =
                new Dictionary<(int, int, int), int>();

            // By file material, in the order the part's triangles first use it.
            private readonly List<(int Material, List<int> Triangles)> byMaterial =
                new List<(int, List<int>)>();

            public PartBuild(string name) => this.Name = name;

            public int Count => this.Positions.Count / 3;

            public int TriangleCount => this.byMaterial.Sum(m => m.Triangles.Count) / 3;

            public int MaterialCount => this.byMaterial.Count;

            public List<int> Triangles(int material)
            {
                // Submeshes come out in the order the part's triangles first use each material.
                foreach (var (m, list) in this.byMaterial) {
                    if (m == material) {
                        return list;
                    }
                }
                var added = new List<int>();
                this.byMaterial.Add((material, added));
                return added;
            }

            public JObject ToJson(List<string> materials, Dictionary<string, string> colours)
            {
                var pivot = new[] { 0.0, 0.0, 0.0 };
                if (this.Name == "Head") {
                    // The head pivots about its centre.
                    pivot[1] = HeadCentreY;
                } else {
                    // A hand pivots about the centre of its bounds.
                    for (var axis = 0; axis < 3; axis++) {
                        var lo = double.MaxValue;
                        var hi = double.MinValue;
                        for (var i = axis; i < this.Positions.Count; i += 3) {
                            lo = Math.Min(lo, this.Positions[i]);
                            hi = Math.Max(hi, this.Positions[i]);
                        }
                        // The pivot is rounded before it is subtracted, so the stored positions
                        // plus the pivot give the scaled positions back to within rounding.
                        pivot[axis] = Math.Round((lo + hi) / 2, 4);
                    }
                }
                var positions = new JArray();
                for (var i = 0; i < this.Positions.Count; i++) {
                    // Positions are stored relative to the pivot and rounded to 4 decimals: a hand
                    // x of 1.83214 with pivot 1.5 is stored as 0.3321.
                    positions.Add(Math.Round(this.Positions[i] - pivot[i % 3], 4));
                }
                var normals = new JArray();
                foreach (var x in this.Normals) {
                    // Rounded to 4 decimals, the normals are no longer exactly unit length.
                    normals.Add(Math.Round(x, 4));
                }
                var submeshes = new JArray();
                foreach (var (m, triangles) in this.byMaterial) {
                    var material = materials[m];
                    // The material's Kd colour, grey where there is no MTL or it gives none.
                    string colour = null;
                    // With no MTL, colours is null and nothing is looked up. A material the MTL
                    // doesn't name, or the "" of faces before any usemtl, also falls to Grey.
                    colours?.TryGetValue(material, out colour);
                    submeshes.Add(new JObject {
                        ["material"] = Label(material, m),
                        ["color"] = colour ?? Grey,
                        ["triangles"] = new JArray(triangles.Select(t => (object)t).ToArray()),
                    });
                }
                return new JObject {
                    ["name"] = this.Name,
                    ["parent"] = JValue.CreateNull(),
                    ["pivot"] = new JArray { pivot[0], pivot[1], pivot[2] },
                    ["positions"] = positions,
                    ["normals"] = normals,
                    ["submeshes"] = submeshes,
                };
            }

            /// A submesh's own name: the material's name in lower case, at most 32
            /// characters, anything but ASCII letters and digits made '_', with the '_' at
            /// its ends cut off; "material<n>" (one-based) where nothing is left.
            private static string Label(string name, int index)
            {
                var chars = new StringBuilder();
                foreach (var c in (name ?? "").ToLowerInvariant()) {
                    if (chars.Length >= 32) {
                        break;
                    }
                    // The cut at 32 characters happens before the underscores are trimmed, so a
                    // label can be shorter than 32. Non-ASCII letters become '_'. "Skin.001" gives
                    // "skin_001".
                    chars.Append(c < 128 && char.IsLetterOrDigit(c) ? c : '_');
                }
                var label = chars.ToString().Trim('_');
                // Two material names can give one label: "Skin.1" and "Skin-1" both give "skin_1".
                return label.Length > 0 ? label : "material" + (index + 1).ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
