/*
 * Immutable positional records describe the journal's data. Captured values sit inside both drafts
 * and records. A record adds a SourceKey and commit time, and starts Active unless told otherwise.
 * Events point at a record only through its RecordId string. The book gathers every array into one
 * snapshot.
 */
using System;
using System.Text.Json;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.Pdf;

/// <summary>
/// Local form-data journal for repetitive printed forms. It records reviewed
/// values against an immutable page OCR and source-file identity.
/// </summary>
public sealed record FormCaptureValue(string Field, string Raw, string Value, string Issue);
/// <summary>The reviewer's form-data intentions awaiting a durable record.</summary>
public sealed record FormCaptureDraft(string Id, CaptureTemplate Template, OcrSearchPage Page,
    string ManualReference, FormCaptureValue[] Values, bool Reviewed);

/// <summary>The reviewed, retained form-data fact and its provenance.</summary>
public sealed record FormCaptureRecord(string Id, string SourceKey, CaptureTemplate Template,
    OcrSearchPage Page, string ManualReference, FormCaptureValue[] Values,
    DateTimeOffset CommittedUtc, bool Active = true);

/// <summary>A lightweight provenance/activity event for a human review.</summary>
public sealed record FormCaptureEvent(string Id, DateTimeOffset At, string Kind, string RecordId,
    string Detail);

/// <summary>
/// Version is an int and Revision a long, held side by side. Drafts, records and events link only
/// by Id strings, and nothing in these records checks that those links match.
/// </summary>
public sealed record FormCaptureBook(int Version, string Identity, long Revision,
    CaptureTemplate[] Templates, FormCaptureDraft[] Drafts, FormCaptureRecord[] Records,
    FormCaptureEvent[] History);
