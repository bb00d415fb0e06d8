/*
 * Builds the registry that maps check keys to PowerPoint grading checks, and defines the small
 * general-purpose checks it uses. Each check receives the grading context, its JSON definition and
 * a label. It returns a CheckResult holding a pass flag, that label and a Japanese message to show
 * on failure. The checks look at the live presentation through dynamic objects, or at the saved
 * snapshot's bytes or XML.
 */
using System.Text.Json;
using NorraLio.Core;

namespace NorraLio.Office.Documents;

public static class PowerPointChecks
{
    /// <summary>
    /// Every key carries the ppt. prefix except manual. The four properties keys share one
    /// PropertiesCheck class, each instance built with a different scope string.
    /// </summary>
    public static CheckRegistry<PowerPointGradeContext> CreateRegistry() => new CheckRegistry<PowerPointGradeContext>()
        .Add("ppt.presentation", new PropertiesCheck("presentation"))
        .Add("ppt.slide", new PropertiesCheck("slide"))
        .Add("ppt.shape", new PropertiesCheck("shape"))
        .Add("ppt.container", new PropertiesCheck("container"))
        .Add("ppt.shapeCount", new ShapeCountCheck())
        .Add("ppt.order", new OrderCheck())
        .Add("ppt.customShow", new CustomShowCheck())
        .Add("ppt.printRange", new PowerPointPrintChecks())
        .Add("ppt.addedSlide", new PowerPointStructureChecks.AddedSlideCheck())
        .Add("ppt.hiddenSlides", new PowerPointStructureChecks.HiddenSlidesCheck())
        .Add("ppt.footer", new PowerPointStructureChecks.FooterCheck())
        .Add("ppt.projectedOrder", new PowerPointStructureChecks.ProjectedOrderCheck())
        .Add("ppt.section", new PowerPointStructureChecks.SectionCheck())
        .Add("ppt.transition", new PowerPointFormatChecks.TransitionCheck())
        .Add("ppt.smartArt", new PowerPointFormatChecks.SmartArtCheck())
        .Add("ppt.texture", new PowerPointTextureCheck())
        .Add("ppt.insertedPicture", new PowerPointInsertedPictureCheck())
        .Add("ppt.copiedLayout", new PowerPointCopiedLayoutCheck())
        .Add("ppt.cropRight", new PowerPointCropCheck())
        .Add("ppt.arrange", new PowerPointArrangeChecks())
        .Add("ppt.comments", new PowerPointCommentChecks())
        .Add("ppt.outlineSlides", new PowerPointInsertedSlidesChecks.OutlineCheck())
        .Add("ppt.newSection", new PowerPointInsertedSlidesChecks.SectionCheck())
        .Add("ppt.videoCompression", new PowerPointVideoCompressionCheck())
        .Add("ppt.layoutBackground", new PowerPointLayoutBackgroundCheck())
        .Add("ppt.inspection", new PowerPointInspectionCheck())
        .Add("ppt.insertedAudio", new PowerPointInsertedAudioCheck())
        .Add("ppt.duplicateSlide", new PowerPointDuplicateSlideCheck())
        .Add("ppt.chartType", new PowerPointChartTypeCheck())
        .Add("ppt.table", new PowerPointTableChecks())
        .Add("ppt.hyperlink", new PowerPointHyperlinkCheck())
        .Add("ppt.insertedModel", new PowerPointInsertedModelCheck())
        .Add("ppt.slideSizeFit", new PowerPointSlideSizeFitCheck())
        .Add("ppt.reusedSlides", new PowerPointReusedSlidesCheck())
        .Add("ppt.zoom", new PowerPointZoomCheck())
        .Add("ppt.group", new PowerPointMockChecks.GroupCheck())
        .Add("ppt.alignTop", new PowerPointMockChecks.AlignTopCheck())
        .Add("ppt.cropBottomToSlide", new PowerPointMockChecks.CropBottomCheck())
        .Add("ppt.slideZoom", new PowerPointMockChecks.SlideZoomCheck())
        .Add("ppt.placeholderVideo", new PowerPointMockChecks.PlaceholderVideoCheck())
        .Add("ppt.personalInfo", new PowerPointMockChecks.PersonalInfoCheck())
        .Add("ppt.pictureShadow", new PowerPointMockChecks.PictureShadowCheck())
        .Add("ppt.smartArtText", new PowerPointSmartArtTextCheck())
        .Add("ppt.placeholderChart", new PowerPointPlaceholderChartCheck())
        .Add("ppt.pictureStyle", new PowerPointPictureStyleCheck())
        .Add("ppt.modelView", new PowerPointModelViewCheck())
        .Add("ppt.animation", new PowerPointAnimationChecks())
        .Add("ppt.advance", new PowerPointFormatChecks.AdvanceCheck())
        .Add("ppt.textboxBelowTitle", new PowerPointFormatChecks.TextboxBelowTitleCheck())
        .Add("ppt.highlighter", new PowerPointHighlighterCheck())
        .Add("ppt.firstMissingAlt", new PowerPointFirstMissingAltCheck())
        .Add("ppt.savedPdf", new PowerPointSavedPdfCheck())
        .Add("ppt.xml", new XmlCheck())
        .Add("ppt.password", new PasswordCheck())
        .Add("manual", new ManualCheck());

    /// <summary>
    /// Passes only when the snapshot bytes are encrypted and the password given in the definition
    /// decrypts them to a non-null result. Because of the short-circuit, decryption is never tried
    /// on an unencrypted file.
    /// </summary>
    private sealed class PasswordCheck : ICheck<PowerPointGradeContext>
    {
        public CheckResult Run(PowerPointGradeContext ctx, JsonElement def, string label)
        {
            byte[] data = ctx.SnapshotBytes;
            return new(EncryptedOfficeFile.IsEncrypted(data)
                && EncryptedOfficeFile.Decrypt(data, JsonExt.Str(def, "password")) is not null,
                label, "指定された読み取りパスワードが設定されていません。");
        }
    }

    /// <summary>
    /// The scope is fixed when the registry is built and decides which objects a definition's
    /// properties are checked against.
    /// </summary>
    private sealed class PropertiesCheck : ICheck<PowerPointGradeContext>
    {
        private readonly string scope;

        public PropertiesCheck(string scope) => this.scope = scope;

        public CheckResult Run(PowerPointGradeContext ctx, JsonElement def, string label)
        {
            // Slide, shape and container scopes need a target object in the definition, and
            // calling Value on a missing one throws. Any other scope, including presentation,
            // checks the single presentation object.
            List<dynamic> targets = scope switch
            {
                "slide" => ctx.Slides(JsonExt.Obj(def, "target")!.Value),
                "shape" => ctx.Shapes(JsonExt.Obj(def, "target")!.Value),
                "container" => ctx.Containers(JsonExt.Obj(def, "target")!.Value),
                _ => [ctx.Presentation],
            };
            // Count is optional: without it any nonzero number of matches is accepted. With count
            // 2 and three matched slides, the check fails before any property is read.
            int? count = JsonExt.Get(def, "count")?.GetInt32();
            if (targets.Count == 0 || (count != null && targets.Count != count))
                return new(false, label, "指定のスライド・図形の数や対象を確認してください。");
            // Targets are checked in order, and the first failing result is returned as is, so
            // later targets are not examined. The property comparison itself is shared with the
            // Word checks.
            foreach (object target in targets)
            {
                CheckResult result = WordChecks.Properties(target, def, label);
                if (!result.Ok) return result;
            }
            return new(true, label);
        }
    }

    /// <summary>
    /// The same target definition is resolved twice, once as containers and once as shapes.
    /// </summary>
    private sealed class ShapeCountCheck : ICheck<PowerPointGradeContext>
    {
        public CheckResult Run(PowerPointGradeContext ctx, JsonElement def, string label)
        {
            JsonElement target = JsonExt.Obj(def, "target")!.Value;
            // Exactly one master or layout must match. Otherwise the shape count would mix shapes
            // from several containers.
            if (ctx.Containers(target).Count != 1)
                return new(false, label, "対象のマスター・レイアウトを確認してください。");
            // Count is required here, and a missing value throws rather than failing.
            return new(ctx.Shapes(target).Count == JsonExt.Get(def, "count")!.Value.GetInt32(), label,
                "対象のプレースホルダーの種類と数を確認してください。");
        }
    }

    /// <summary>
    /// Compares slide IDs rather than positions, so moved slides are recognised by identity.
    /// </summary>
    private sealed class OrderCheck : ICheck<PowerPointGradeContext>
    {
        public CheckResult Run(PowerPointGradeContext ctx, JsonElement def, string label)
        {
            List<int> expected = JsonExt.Get(def, "slideIds")!.Value.EnumerateArray()
                .Select(v => v.GetInt32()).ToList();
            var actual = new List<int>();
            // The COM slide collection is 1-based, hence the loop from 1 to Count.
            for (int i = 1; i <= (int)ctx.Presentation.Slides.Count; i++)
                actual.Add((int)ctx.Presentation.Slides[i].SlideID);
            // In consecutive mode, the expected IDs must appear as one contiguous run starting at
            // the first occurrence of expected[0]. For actual [256,260,257,258] and expected
            // [257,258], start is 2 and GetRange(2,2) equals expected, so the check passes. An
            // empty slideIds array throws at expected[0].
            if (JsonExt.Get(def, "consecutive")?.GetBoolean() == true)
            {
                int start = actual.IndexOf(expected[0]);
                return new(start >= 0 && start + expected.Count <= actual.Count
                    && actual.GetRange(start, expected.Count).SequenceEqual(expected),
                    label, "指定のスライドが問題の順に並ぶように移動してください。");
            }
            // Otherwise the whole deck must match exactly, with no extra or missing slides.
            return new(actual.SequenceEqual(expected), label, "スライドの順番や過不足を確認してください。");
        }
    }

    private sealed class CustomShowCheck : ICheck<PowerPointGradeContext>
    {
        public CheckResult Run(PowerPointGradeContext ctx, JsonElement def, string label)
        {
            dynamic shows = ctx.Presentation.SlideShowSettings.NamedSlideShows;
            // With firstSlides, the expected list is the IDs of the first N slides, with N clamped
            // to the slide count. For example, firstSlides 5 in a 3-slide deck yields the IDs of
            // slides 1 to 3. Otherwise the explicit slideIds list is used.
            List<int> expected = JsonExt.Get(def, "firstSlides") is { } first
                ? Enumerable.Range(1, Math.Min(first.GetInt32(),
                        (int)ctx.Presentation.Slides.Count))
                    .Select(i => (int)ctx.Presentation.Slides[i].SlideID).ToList()
                : JsonExt.Get(def, "slideIds")!.Value.EnumerateArray().Select(v => v.GetInt32()).ToList();
            // Only the first show whose name matches exactly decides the result.
            for (int i = 1; i <= (int)shows.Count; i++)
            {
                dynamic show = shows[i];
                if ((string)show.Name != JsonExt.Str(def, "name")) continue;
                List<int> current = Enumerable.Cast<object>((Array)show.SlideIDs).Select(Convert.ToInt32).ToList();
                int count = (int)show.Count;
                // When the ID array holds one more entry than Count and starts with 0, that
                // leading 0 is dropped. For example, [0,256,257] with Count 2 becomes [256,257].
                if (current.Count == count + 1 && current[0] == 0) current.RemoveAt(0);
                // Both the length and the exact order must match the expected IDs.
                return new(current.Count == count && expected.SequenceEqual(current), label,
                    "目的別スライドショーのスライドと順番を確認してください。");
            }
            return new(false, label, "指定された名前の目的別スライドショーがありません。");
        }
    }

    private sealed class XmlCheck : ICheck<PowerPointGradeContext>
    {
        /// <summary>
        /// Runs the XPath against the named package part. With no count, at least one node must
        /// match; with a count, the number of matches must equal it exactly. The failure message
        /// comes from the definition's ng field.
        /// </summary>
        public CheckResult Run(PowerPointGradeContext ctx, JsonElement def, string label)
            => new(ctx.Xml.Select(JsonExt.Str(def, "part"),
                JsonExt.Str(def, "xpath")).ToList() is { } nodes
                && (JsonExt.Get(def, "count") is not { } count
                    ? nodes.Count > 0
                    : nodes.Count == count.GetInt32()),
                label, JsonExt.Str(def, "ng"));
    }

    private sealed class ManualCheck : ICheck<PowerPointGradeContext>
    {
        /// <summary>
        /// Never passes on its own. Setting Manual marks the result for a person to judge, using
        /// the definition's reason, or a default asking them to compare the on-screen result with
        /// the explanation.
        /// </summary>
        public CheckResult Run(PowerPointGradeContext ctx, JsonElement def, string label)
            => new(false, label, JsonExt.Str(def, "reason") ?? "画面上の操作結果を解説と照合してください。")
            { Manual = true };
    }
}
