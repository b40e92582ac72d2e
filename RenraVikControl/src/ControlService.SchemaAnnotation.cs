/*
 * Annotates JSON schema trees in place by setting description and limit keywords on property
 * schemas found under each "properties" object, while walking every nested object and array.
 * AnnotateSchema takes descriptions from the lookup and passes the enclosing property name
 * down the recursion, so a key can be described by its context. AnnotateStandardiseSchema writes
 * fixed texts and bounds for the standardisation request. RequireFiniteInRange checks numbers
 * against inclusive bounds, and AccessibilityJsonStream is an in-memory stream that refuses writes
 * past a byte limit.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace RenraVik.Control;

public sealed partial class ControlService : IControlService, IDisposable
{
    /// <summary>
    /// Recurses depth-first and changes only nested JsonObjects, never replacing them. parent is
    /// the name of the property whose schema contains the current node, and descriptions is
    /// passed unchanged through every call.
    /// </summary>
    private static void AnnotateSchema<T>(JsonNode node, [Optional, DefaultParameterValue(null)] string? parent, IReadOnlyDictionary<string, string> descriptions)
    {
        if (node is JsonObject o)
        {
            if (o["properties"] is JsonObject properties)
            {
                foreach (var p in properties)
                {
                    // Property schemas that are booleans, arrays or null are skipped and are not
                    // recursed into.
                    if (p.Value is not JsonObject s)
                    {
                        continue;
                    }

                    if (descriptions.TryGetValue(p.Key, out var description))
                    {
                        // A known key keeps its looked-up text, except that rightMm directly under
                        // a property named shift gets its own sign-and-range text. A key with no
                        // entry in the lookup gets no description.
                        s["description"] = p.Key == "rightMm" && parent == "shift"
                            ? "Positive moves artwork right; negative moves it left. Range −2,000 to +2,000 mm."
                            : description;
                    }

                    // These limits are keyed only on the property name, so they apply wherever the
                    // name appears at any depth.
                    if (p.Key == "operations")
                    {
                        s["minItems"] = 1;
                        s["maxItems"] = 32;
                    }

                    if (p.Key is "pages" or "pageOrder")
                    {
                        s["maxLength"] = 8192;
                    }

                    if (p.Key == "value")
                    {
                        s["maxLength"] = PackageCommandTextLimit;
                    }

                    // Recursing here with p.Key as parent lets nested fields learn which property
                    // encloses them, as the shift check needs.
                    AnnotateSchema<T>(s, p.Key, descriptions);
                }
            }

            // The properties entry is excluded because its schemas were already visited above with
            // the right parent. Visiting it again would repeat the work with the wrong parent.
            // Other keywords such as items keep the current parent.
            foreach (var child in o.Where(static p => p.Key != "properties").ToArray())
            {
                AnnotateSchema<T>(child.Value, parent, descriptions);
            }
        }
        else if (node is JsonArray array)
        {
            foreach (var item in array)
            {
                AnnotateSchema<T>(item, parent, descriptions);
            }
        }
    }

    /// <summary>
    /// Bounds are inclusive: with maximum 2000, a value of 2000 passes and 2000.1 throws. The
    /// IsFinite check is needed because NaN fails every comparison and would otherwise pass.
    /// </summary>
    internal static void RequireFiniteInRange(double value, double minimum, double maximum, string name)
    {
        if (!double.IsFinite(value) || value < minimum || value > maximum)
        {
            throw new ArgumentException($"{name} must be a finite number from {minimum} to {maximum}.");
        }
    }

    /// <summary>
    /// Unlike AnnotateSchema, every object-valued property gets a description here, including
    /// unrecognised keys, which receive the generic fallback text. Any existing description is
    /// overwritten.
    /// </summary>
    internal static void AnnotateStandardiseSchema<T>(JsonNode node)
    {
        if (node is JsonObject o)
        {
            if (o["properties"] is JsonObject properties)
            {
                foreach (var p in properties)
                {
                    if (p.Value is not JsonObject s)
                    {
                        continue;
                    }

                    var d = s;
                    d["description"] = p.Key switch
                    {
                        "options" => "Exact explicit orientation, page-size and artwork-fit choices. No arbitrary paths, transforms or per-page guessed direction.",
                        "pages" => "Existing page range or all. Selection is deduplicated into document order; maximum 2,000 document pages.",
                        "orientation" => "Keep, Portrait or Landscape. Only mismatching nonsquare pages turn; no automatic text-orientation detection.",
                        "direction" => "Fixed Clockwise or Anticlockwise quarter-turn for each mismatching page.",
                        "size" => "Keep, Largest, Smallest or Custom. Largest/smallest chooses one selected page by physical area after orientation, with document-order ties.",
                        "artwork" => "ProportionalFit centres artwork with possible blank bands; Stretch can distort text/images; KeepActualSize centres artwork at 100% and holds smaller paper that would clip it. Review actual candidate PDF.",
                        "widthMm" or "heightMm" => "Custom only: both dimensions required, 20–2,000 mm; omit for other size modes.",
                        "squareToleranceMm" => "0–2 mm: pages within this width/height difference are treated as square and not turned.",
                        "reviewFingerprint" => "Exact top-level Inspect fingerprint for Prepare; exact retained Prepare fingerprint for Apply. Nested backend fingerprint is insufficient.",
                        "reviewArtifactId" => "Same-job immutable standardise-review artifact from Prepare; no client candidate or manifest bytes accepted.",
                        "reviewAcknowledged" => "True only after actual before/after PDF review and reading held/changed-page notes. Not customer or production approval.",
                        "expectedRevision" => "Exact current revision. Apply must target the Prepare revision; intervening mutations require a fresh review.",
                        "part" => "Before, Candidate or Manifest from the verified same-job review. Reassemble chunks and verify the full SHA-256.",
                        _ => "Bounded standardisation request; source and candidate remain scoped to the stored job."
                    };
                    // Limits are added after the description and overwrite any values the schema
                    // already had for the same keywords.
                    if (p.Key == "pages")
                    {
                        d["minLength"] = 1;
                        d["maxLength"] = 8192;
                    }

                    if (p.Key == "maxBytes")
                    {
                        d["minimum"] = 1;
                        d["maximum"] = 262_144;
                    }

                    if (p.Key == "offset")
                    {
                        d["minimum"] = 0;
                    }

                    if (p.Key == "squareToleranceMm")
                    {
                        d["minimum"] = 0;
                        d["maximum"] = 2;
                    }

                    if (p.Key == "version")
                    {
                        d["minimum"] = 1;
                        d["maximum"] = 1;
                    }
                }
            }

            // Recursion includes the properties object itself, so field schemas nested inside
            // options and similar objects are annotated too.
            foreach (var child in o)
            {
                AnnotateStandardiseSchema<T>(child.Value);
            }
        }
        else if (node is JsonArray array)
        {
            foreach (var item in array)
            {
                AnnotateStandardiseSchema<T>(item);
            }
        }
    }

    /// <summary>
    /// Buffers serialized output in memory and fails with status 413 instead of growing past
    /// limitBytes.
    /// </summary>
    private sealed class AccessibilityJsonStream : MemoryStream
    {
        private readonly int limitBytes;

        private readonly string errorCode;

        private readonly string errorDetail;

        public AccessibilityJsonStream(int limit, string code, string detail)
        {
            limitBytes = limit;
            errorCode = code;
            errorDetail = detail;
        }

        /// <summary>
        /// The check runs before the base write, so a rejected write adds nothing. For example,
        /// with a limit of 100 and Position 98, a 3-byte write gives 101 &gt; 100 and throws, so
        /// the buffer stays at 98 bytes.
        /// </summary>
        private void Guard(int count)
        {
            if (Position + count > limitBytes)
            {
                throw new ControlException(errorCode, errorDetail, 413);
            }
        }

        /// <summary>
        /// All three write overloads are overridden so that no write path can get around the guard.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            Guard(count);
            base.Write(buffer, offset, count);
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            Guard(buffer.Length);
            base.Write(buffer);
        }

        public override void WriteByte(byte value)
        {
            Guard(1);
            base.WriteByte(value);
        }
    }

    /// <summary>
    /// Keeps the source job, the prepared result and a fingerprint string together for later
    /// checking.
    /// </summary>
    private sealed record AccessibilityReview(RenraVik.Pdf.PdfJob Source, RenraVik.Pdf.AccessibilityPreparation Prepared, string Fingerprint);

    private sealed record SavedAutomation<T>(T Value, string Sha256);

    /// <summary>
    /// Records a watch queue's template job and revision, its workflow profile with a hash string,
    /// and its polling interval in seconds.
    /// </summary>
    private sealed record QueueDefinition(int Version, string Id, string Name, string RequestHash, string TemplateJobId, int TemplateRevision, string ProfileSha256, RenraVik.Workflow.WorkflowProfile Workflow, int PollSeconds, DateTimeOffset CreatedUtc);

    private sealed partial record CapturedSubmission(int Version, string Id, string QueueId, string RequestHash, string ProfileSha256, SuiteJob Job, SuiteArtifact[] CapturedArtifacts, string SourceSha256, DateTimeOffset CreatedUtc);
}
