/*
 * Saves a whole project to one JSON file and rebuilds it from that file. Save wraps the project in
 * a FileData envelope together with each drawing's PDF bytes, the per-page calibrations and the
 * members. Load then feeds these back into the project through AddDrawing, GetOrCreateCalibration
 * and AddMember. The shared Options carry the colour and point converters and the SavedState
 * modifier, which decides which properties of each model type are written and how get-only ones
 * are filled back. Load checks the format version before it deserializes, and turns parse failures
 * into InvalidDataException with a message for the user.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using ConcreteHelper.App.Model;
using ConcreteHelper.App.Pdf;
using ConcreteHelper.App.Project;

namespace ConcreteHelper.App.Import;

/// <summary>Reads and writes .chp project files: JSON holding the whole project, PDF bytes included.</summary>
public static class ProjectFile
{
    /// <summary>
    /// Save and Load share these options, so both sides use the same converters and property
    /// selection. AllowNamedFloatingPointLiterals lets NaN and Infinity float values round-trip as
    /// strings instead of failing.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new ColorConverter(), new PointFConverter(), new JsonStringEnumConverter() },
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { SavedState } },
    };

    public static void Save(ConcreteProject project, string path)
    {
        // Calibrations are gathered for every page of every drawing, and only pages where
        // TryGetCalibration yields one are kept; e.g. a 3-page drawing calibrated on page 1 only
        // gives one entry, with Page = 1.
        var data = new FileData
        {
            FormatVersion = ConcreteProject.FormatVersion,
            Project = project,
            Drawings = project.Drawings.Select(d => new DrawingData(d.Id, d.DisplayName, d.Bytes)).ToList(),
            Calibrations = project.Drawings
                .SelectMany(d => Enumerable.Range(0, d.PageCount)
                    .Select(p => project.TryGetCalibration(d, p) is { } c ? new CalibrationData(d.Id, p, c) : null))
                .OfType<CalibrationData>().ToList(),
            Members = project.Members.ToList(),
        };
        // Serialized in full before the file is touched, so a failure leaves the old file whole.
        File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(data, Options));
        // Path and the dirty flag change only after the write has succeeded, so a failed save
        // leaves the project marked as unsaved.
        project.Path = path;
        project.ClearDirty();
    }

    /// <summary>Reads a project; throws InvalidDataException with a message for the user when it cannot.</summary>
    public static ConcreteProject Load(string path)
    {
        FileData? data;
        try
        {
            using var json = JsonDocument.Parse(File.ReadAllBytes(path));
            // The version is read from the raw document before typed deserialization, so a newer
            // file is refused with its own message rather than whatever error its unknown shape
            // would raise. A non-number version makes GetInt32 throw InvalidOperationException,
            // which the catch below reports as unreadable.
            if (json.RootElement.TryGetProperty(nameof(FileData.FormatVersion), out var v) && v.GetInt32() > ConcreteProject.FormatVersion)
                throw new InvalidDataException($"このファイルは新しい版の形式（{v.GetInt32()}）で保存されています。プログラムを更新してから開いてください。");
            data = json.Deserialize<FileData>(Options);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException or NotSupportedException)
        {
            // Only the listed exception types are wrapped, so the version InvalidDataException
            // above and I/O errors from reading the file pass through unchanged.
            throw new InvalidDataException($"物件ファイルを読み込めません: {Path.GetFileName(path)}\n{ex.Message}", ex);
        }
        // A file that parses but has no Project, or no positive FormatVersion (e.g. unrelated
        // JSON, where it stays 0), is refused.
        if (data?.Project is not { } project || data.FormatVersion <= 0)
            throw new InvalidDataException($"物件ファイルではありません: {Path.GetFileName(path)}");

        // Drawings keep their saved Ids, so the calibrations and members that refer to drawings by
        // Id still match after loading.
        var drawings = data.Drawings.Select(d => PdfDocumentSource.FromBytes(d.Bytes, d.Name, d.Id)).ToList();
        drawings.ForEach(project.AddDrawing);
        foreach (var c in data.Calibrations)
        {
            // A calibration whose drawing is not among the saved drawings is skipped.
            if (drawings.FirstOrDefault(d => d.Id == c.Drawing) is not { } doc) continue;
            var target = project.GetOrCreateCalibration(doc, c.Page);
            // The saved values are copied into the project's own calibration object, one writable
            // public property at a time, rather than replacing that object.
            foreach (var p in typeof(PageCalibration).GetProperties().Where(p => p.CanWrite))
                p.SetValue(target, p.GetValue(c.Calibration));
        }
        // AddMember numbers members anew, so they go in by their saved order.
        foreach (var m in data.Members.OrderBy(m => m.Order)) project.AddMember(m);
        project.NormalizeOrder();
        project.Path = path;
        // A freshly opened project starts out with its dirty flag cleared.
        project.ClearDirty();
        return project;
    }

    /// <summary>
    /// Saves what a model object holds: settable properties, and get-only auto-properties (lists are
    /// cleared and refilled on load, objects such as Info are filled in place). Computed values and
    /// the project's own Path are left out.
    /// </summary>
    private static void SavedState(JsonTypeInfo info)
    {
        // Only object contracts are changed, so collections and converter-handled types such as
        // Color and PointF keep their default handling.
        if (info.Kind != JsonTypeInfoKind.Object) return;
        foreach (var p in info.Properties.ToList())
        {
            // Properties with a setter are kept as they are, except ConcreteProject.Path, which
            // Save and Load set from the file's location.
            if (p.Set is not null)
            {
                if (info.Type == typeof(ConcreteProject) && p.Name == nameof(ConcreteProject.Path)) info.Properties.Remove(p);
                continue;
            }
            // A get-only property counts as an auto-property when the type itself declares the
            // generated backing field for it. Auto-property lists get a refilling setter, other
            // auto-property objects are populated in place, and anything else (computed values,
            // strings) is dropped.
            bool auto = p.AttributeProvider is PropertyInfo pi
                && info.Type.GetField($"<{pi.Name}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic) is not null;
            // The setter empties the owner's existing list and copies the read items into it, so
            // the owner keeps its own list instance.
            if (auto && typeof(IList).IsAssignableFrom(p.PropertyType) && p.Get is { } get)
                p.Set = (owner, value) =>
                {
                    var list = (IList)get(owner)!;
                    list.Clear();
                    foreach (var item in (IList)value!) list.Add(item);
                };
            else if (auto && p.PropertyType.IsClass && p.PropertyType != typeof(string))
                p.ObjectCreationHandling = JsonObjectCreationHandling.Populate;
            else
                info.Properties.Remove(p);
        }
    }

    /// <summary>
    /// This envelope is the file's root object. Load looks for FormatVersion in the raw root by
    /// this property's name.
    /// </summary>
    private sealed class FileData
    {
        public int FormatVersion { get; set; }
        public ConcreteProject? Project { get; set; }
        public List<DrawingData> Drawings { get; set; } = [];
        public List<CalibrationData> Calibrations { get; set; } = [];
        public List<Member> Members { get; set; } = [];
    }

    private sealed record DrawingData(Guid Id, string Name, byte[] Bytes);

    /// <summary>
    /// Ties one page's calibration to a drawing by the drawing's Id and a zero-based page index.
    /// </summary>
    private sealed record CalibrationData(Guid Drawing, int Page, PageCalibration Calibration);

    /// <summary>Colours as "#AARRGGBB".</summary>
    private sealed class ColorConverter : JsonConverter<Color>
    {
        /// <summary>
        /// Strips '#' and parses the rest as hex; e.g. "#FF0000FF" gives ARGB 0xFF0000FF, opaque
        /// blue, which is a negative int that HexNumber parsing accepts.
        /// </summary>
        public override Color Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
            Color.FromArgb(int.Parse(reader.GetString()!.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture));

        /// <summary>
        /// ToArgb puts alpha in the top byte, so X8 writes AARRGGBB with leading zeros; e.g. ARGB 0
        /// is written as "#00000000".
        /// </summary>
        public override void Write(Utf8JsonWriter writer, Color value, JsonSerializerOptions options) =>
            writer.WriteStringValue($"#{value.ToArgb():X8}");
    }

    /// <summary>Points as [x, y].</summary>
    private sealed class PointFConverter : JsonConverter<PointF>
    {
        public override PointF Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            // Any count other than exactly two numbers, or null, throws JsonException; e.g. [1, 2,
            // 3] is refused, and Load then reports the file as unreadable.
            var xy = JsonSerializer.Deserialize<float[]>(ref reader, options);
            if (xy is not { Length: 2 }) throw new JsonException("座標が正しくありません。");
            return new PointF(xy[0], xy[1]);
        }

        public override void Write(Utf8JsonWriter writer, PointF value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            writer.WriteNumberValue(value.X);
            writer.WriteNumberValue(value.Y);
            writer.WriteEndArray();
        }
    }
}
