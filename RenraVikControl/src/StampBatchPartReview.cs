/*
 * Describes one batch part: artifact, file, page counts, byte size, hash and page labels.
 */
using System.Collections.Generic;
using static RenraVik.Pdf.StampBatch;
namespace RenraVik.Control;

internal record StampBatchPartReview(string ArtifactId, int Number, string File, int PageCount, int StampedPages, long Bytes, string Sha256, IReadOnlyList<PageStamp> Labels);
