/*
 * Grades whether one slide holds the requested 3D model by checking the slide's shape, its package
 * XML and the embedded model bytes. Run takes the single shape found for the target, follows its
 * graphic frame's embed relationship to the model part, and has MatchesObj compare that glTF
 * binary container with the source OBJ file. The comparison rounds both sides to fixed-point
 * vertices and order-independent triangle keys. Only after the model matches are its width and its
 * position beside the slide title checked, and the first failing check's message is returned.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;
using System.Xml.Linq;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

internal sealed class PowerPointInsertedModelCheck : ICheck<PowerPointGradeContext>
{
    private static readonly XNamespace P = OfficePackage.P;
    private static readonly XNamespace M = "http://schemas.microsoft.com/office/drawing/2017/model3d";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    public CheckResult Run(PowerPointGradeContext ctx, JsonElement d, string label)
    {
        var target = d.Obj("target")!.Value;
        var shapes = ctx.Shapes(target);
        if (shapes.Count != 1)
            return new(false, label, "指定スライドに、指定ファイルの3Dモデルを1つ挿入してください。画像とは異なります。");
        dynamic shape = shapes[0];
        int slideId = target.Get("slideId")!.Value.GetInt32();
        int id = (int) shape.Id;
        string part = ctx.SlidePart(slideId);
        // The frame is matched by its non-visual id equal to the shape's Id, and a frame with zero
        // or several model elements yields null, which the next line treats as a wrong model.
        var embed = ctx.Xml.Part(part).Descendants(P + "graphicFrame")
            .SingleOrDefault(e => (int?) e.Element(P + "nvGraphicFramePr")?.Element(P + "cNvPr")?.Attribute("id") == id)?
            .Descendants(M + "model3d").SingleOrDefault()?.Attribute(R + "embed")?.Value;
        if (embed is null || !MatchesObj(ctx.Xml.BinaryPart(ctx.Xml.RelatedPart(part, embed)), Path.Combine(ctx.Project.Folder, d.Str("source"))))
            return new(false, label, "指定されたturtle.objの3Dモデルを挿入してください。別のモデルとは区別します。");
        // The width in centimetres is converted to points (72 per inch, 2.54 cm per inch), so 3 cm
        // is about 85.04 points, and the shape must be within 0.25 points of that.
        if (Math.Abs((float) shape.Width - d.Get("widthCm")!.Value.GetDouble() * 72 / 2.54) > .25)
            return new(false, label, "3Dモデルの幅を3cmに設定してください。");
        dynamic slide = ctx.Slides(JsonSerializer.SerializeToElement(new { slideId })).Single();
        if ((int) slide.Shapes.HasTitle == 0)
            return new(false, label, "元のタイトルを残してください。");
        // Title bounds come from the text range, so they follow the text rather than the whole
        // title box.
        dynamic title = slide.Shapes.Title.TextFrame.TextRange;
        double titleRight = (float) title.BoundLeft + (float) title.BoundWidth;
        double titleTop = (float) title.BoundTop, titleHeight = (float) title.BoundHeight;
        double centerX = (float) shape.Left + (float) shape.Width / 2f;
        double centerY = (float) shape.Top + (float) shape.Height / 2f;
        // The model's left edge may overlap the title's right edge by up to 6 points, and its
        // center must lie on the slide horizontally; vertically, a title at top 40 with height 60
        // allows centers from -20 to 160.
        return new((float) shape.Left >= titleRight - 6 && centerX <= (float) ctx.Presentation.PageSetup.SlideWidth &&
            centerY >= titleTop - titleHeight && centerY <= titleTop + titleHeight * 2, label,
            "3Dモデルをタイトルの右側へ配置してください。位置はおおよそで構いません。");
    }

    /// <summary>
    /// Returns true only when both files give the same set of rounded vertices and the same
    /// triangles with the same multiplicities; triangle winding and vertex order inside a triangle
    /// are ignored.
    /// </summary>
    private static bool MatchesObj(byte[] data, string source)
    {
        var expectedVertices = new HashSet<(long x, long y, long z)>();
        // Keeps OBJ declaration order so face indices can be resolved, while the set above drops
        // duplicate positions.
        var verticesSource = new List<(long x, long y, long z)>();
        var expectedFaces = new Dictionary<string, int>();
        int expectedTriangles = 0;
        foreach (string line in File.ReadLines(source))
        {
            string[] p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0)
                continue;
            if (p[0] == "v" && p.Length >= 4)
            {
                var v = Point(double.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture), double.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture), double.Parse(p[3], System.Globalization.CultureInfo.InvariantCulture));
                expectedVertices.Add(v);
                verticesSource.Add(v);
            }
            if (p[0] == "f")
            {
                // Only the position index before any slash is used; a negative index counts back
                // from the vertices read so far, so -1 is the latest vertex.
                var face = p.Skip(1).Select(w => int.Parse(w.Split('/')[0], System.Globalization.CultureInfo.InvariantCulture)).Select(i => verticesSource[i > 0 ? i - 1 : verticesSource.Count + i]).ToArray();
                // Polygons are fanned from their first vertex, so a four-vertex face becomes
                // triangles (0,1,2) and (0,2,3).
                for (int i = 1; i < face.Length - 1; i++)
                {
                    string key = Triangle(face[0], face[i], face[i + 1]);
                    expectedFaces[key] = expectedFaces.GetValueOrDefault(key) + 1;
                    expectedTriangles++;
                }
            }
        }
        // 28 bytes covers the 12-byte header plus the 8-byte headers of the JSON chunk and the
        // following binary chunk; the stored total length must equal the array length exactly.
        if (data.Length < 28 || BinaryPrimitives.ReadUInt32LittleEndian(data) != 0x46546c67 || BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4)) != 2 || BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8)) != data.Length)
            return false;
        int jsonLength = checked((int) BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(12)));
        // Limiting jsonLength to data.Length - 28 keeps room for the binary chunk header read
        // next.
        if (jsonLength < 0 || jsonLength > data.Length - 28 || BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(16)) != 0x4e4f534a)
            return false;
        using var json = JsonDocument.Parse(data.AsMemory(20, jsonLength));
        var root = json.RootElement;
        int binOffset = 20 + jsonLength, binLength = checked((int) BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(binOffset))), binData = binOffset + 8;
        if (BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(binOffset + 4)) != 0x004e4942 || binLength < 0 || binLength > data.Length - binData)
            return false;
        var actualVertices = new HashSet<(long, long, long)>();
        var actualFaces = new Dictionary<string, int>();
        int actualTriangles = 0;
        foreach (var mesh in root.GetProperty("meshes").EnumerateArray())
        foreach (var primitive in mesh.GetProperty("primitives").EnumerateArray())
        {
            // A missing mode is accepted; any other value than 4 rejects the file, since indices
            // below are consumed three at a time.
            if (primitive.TryGetProperty("mode", out var mode) && mode.GetInt32() != 4)
                return false;
            var accessors = root.GetProperty("accessors");
            var position = accessors[primitive.GetProperty("attributes").GetProperty("POSITION").GetInt32()];
            // Positions must be the component type read below with ToSingle, three per vertex, and
            // without sparse overrides.
            if (position.GetProperty("componentType").GetInt32() != 5126 || position.GetProperty("type").GetString() != "VEC3" || position.TryGetProperty("sparse", out _))
                return false;
            var view = root.GetProperty("bufferViews")[position.GetProperty("bufferView").GetInt32()];
            int buffer = view.GetProperty("buffer").GetInt32();
            // Without a stride, vertices are taken as tightly packed three 4-byte floats.
            int stride = view.TryGetProperty("byteStride", out var s) ? s.GetInt32() : 12;
            int positionOffset = Offset(view) + Offset(position), count = position.GetProperty("count").GetInt32(), viewLength = view.GetProperty("byteLength").GetInt32();
            // The last vertex starts at (count - 1) * stride and needs 12 bytes, which must fit
            // both inside the buffer view and inside the binary chunk.
            if (buffer != 0 || stride < 12 || count < 0 || positionOffset < 0 || Offset(position) + (long) (count - 1) * stride + 12L > viewLength || positionOffset + (long) (count - 1) * stride + 12L > binLength)
                return false;
            var vertices = new List<(long x, long y, long z)>();
            for (int i = 0; i < count; i++)
            {
                int p = binData + positionOffset + i * stride;
                float fx = BitConverter.ToSingle(data, p), fy = BitConverter.ToSingle(data, p + 4), fz = BitConverter.ToSingle(data, p + 8);
                if (!float.IsFinite(fx) || !float.IsFinite(fy) || !float.IsFinite(fz))
                    return false;
                var v = Point(fx, fy, fz);
                actualVertices.Add(v);
                vertices.Add(v);
            }
            // Without an index accessor, vertices are taken in order, every three forming one
            // triangle.
            int[] triangles = Enumerable.Range(0, count).ToArray();
            if (primitive.TryGetProperty("indices", out var indicesRef))
            {
                var indices = accessors[indicesRef.GetInt32()];
                var indicesView = root.GetProperty("bufferViews")[indices.GetProperty("bufferView").GetInt32()];
                int componentType = indices.GetProperty("componentType").GetInt32();
                int elementSize = componentType switch { 5125 => 4, 5123 => 2, 5121 => 1, _ => 0 };
                int indexCount = indices.GetProperty("count").GetInt32(), indicesOffset = Offset(indicesView) + Offset(indices);
                if (elementSize == 0 || indices.GetProperty("type").GetString() != "SCALAR" || indicesView.GetProperty("buffer").GetInt32() != 0 ||
                    indexCount < 0 || indicesOffset < 0 || Offset(indices) + (long) indexCount * elementSize > indicesView.GetProperty("byteLength").GetInt32() ||
                    indicesOffset + (long) indexCount * elementSize > binLength)
                    return false;
                triangles = new int[indexCount];
                for (int i = 0; i < indexCount; i++)
                {
                    int p = binData + indicesOffset + i * elementSize;
                    uint value = elementSize == 2 ? BitConverter.ToUInt16(data, p) : elementSize == 4 ? BitConverter.ToUInt32(data, p) : data[p];
                    // Each index must refer to a vertex of this primitive's own position list.
                    if (value >= (uint) count)
                        return false;
                    triangles[i] = (int) value;
                }
            }
            if (triangles.Length % 3 != 0)
                return false;
            actualTriangles += triangles.Length / 3;
            for (int i = 0; i < triangles.Length; i += 3)
            {
                // Triangles are looked up in the per-primitive vertex list, but counted into
                // totals shared across all meshes.
                string key = Triangle(vertices[triangles[i]], vertices[triangles[i + 1]], vertices[triangles[i + 2]]);
                actualFaces[key] = actualFaces.GetValueOrDefault(key) + 1;
            }
        }
        // An empty model is rejected; equal key counts plus every expected key having the same
        // count makes the two triangle multisets equal.
        return actualVertices.Count > 0 && expectedTriangles == actualTriangles && actualVertices.SetEquals(expectedVertices) && expectedFaces.Count == actualFaces.Count && expectedFaces.All(e => actualFaces.GetValueOrDefault(e.Key) == e.Value);
    }

    /// <summary>
    /// Sorting the three points makes the key the same for every rotation and winding of one
    /// triangle.
    /// </summary>
    private static string Triangle((long x, long y, long z) a, (long x, long y, long z) b, (long x, long y, long z) c) =>
        string.Join(";", new[] { a, b, c }.OrderBy(p => p).Select(p => $"{p.x},{p.y},{p.z}"));

    private static int Offset(JsonElement e) => e.TryGetProperty("byteOffset", out var p) ? p.GetInt32() : 0;
    /// <summary>
    /// Coordinates are scaled by 10000 and rounded, so 1.23456 becomes 12346 and values closer than
    /// 0.00005 to each other usually collapse; checked makes an out-of-range value throw instead of
    /// wrapping.
    /// </summary>
    private static (long, long, long) Point(double x, double y, double z) => checked(((long) Math.Round(x * 10000), (long) Math.Round(y * 10000), (long) Math.Round(z * 10000)));
}
