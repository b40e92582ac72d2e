/*
 * Validates an optional grouped delivery policy for the printer PDF and an optional customer
 * screen proof, and defines records for the delivered outputs. Validate checks the policy as a
 * whole, passes each credential and proof pairing to QueueDeliveryOptions, checks each properties
 * block, then caps the serialized size. The first failing rule throws LayoutException with a
 * user-facing message.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.Workflow;

/// <summary>Optional distinct output properties and/or security protection for the two governed PDF artefacts.</summary>
public sealed record WorkflowDeliveryOptions(OutputProperties? PrinterProperties = null, string? PrinterCredentialId = null, ProofOptions? CustomerProof = null, OutputProperties? ProofProperties = null, string? ProofCredentialId = null)
{
    public void Validate()
    {
        // A policy with every option null is rejected here, so callers must store "nothing
        // selected" as a null policy rather than an empty one.
        if (PrinterProperties is null && PrinterCredentialId is null && CustomerProof is null && ProofProperties is null && ProofCredentialId is null) throw new LayoutException("Save an all-off delivery policy as null, or select output properties, security or a customer screen proof.");
        if (CustomerProof is null && (ProofProperties is not null || ProofCredentialId is not null)) throw new LayoutException("Enable the additional customer screen proof before selecting its properties or security.");
        // The printer side has no proof, so it is checked with a null ProofOptions next to its
        // credential, while the proof side below pairs its own options and credential.
        new QueueDeliveryOptions((ProofOptions?)null, PrinterCredentialId).Validate();
        new QueueDeliveryOptions(CustomerProof, ProofCredentialId).Validate();
        ValidateProperties(PrinterProperties);
        ValidateProperties(ProofProperties);
        // The cap is 131,072 bytes of UTF-8 JSON, measured with the workflow's shared serializer
        // options, so long descriptions can fail here even after every field check passed.
        if (JsonSerializer.SerializeToUtf8Bytes(this, ProductionWorkflow.JsonOptions).Length > 128 * 1024)
            throw new LayoutException("Grouped delivery settings must fit within 128 KB. Shorten descriptions and custom properties.");
    }

    private static void ValidateProperties(OutputProperties? p)
    {
        if (p is null) return;
        // Custom keys must start with a letter and run to at most 80 characters. Reserved names
        // match case-insensitively, so "title" is rejected like "Title".
        if (new[] { p.Title, p.Author, p.Subject, p.Keywords }.Any(s => s is null || s.Length > 4000) ||
            p.Custom is null || p.Custom.Count > 100 || p.Custom.Any(c => !Regex.IsMatch(c.Key, "^[A-Za-z][A-Za-z0-9_.-]{0,79}$") || c.Value is null || c.Value.Length > 4000 || new[] { "Title", "Author", "Subject", "Keywords", "Creator", "Producer", "CreationDate", "ModDate", "Trapped" }.Contains(c.Key, StringComparer.OrdinalIgnoreCase)))
            throw new LayoutException("Output descriptions allow 4,000 characters each and 100 custom properties with non-reserved names. Complete every selected field.");
        // IsFinite comes first because a NaN zoom would fail both range comparisons and slip
        // through. PdfVersion is held as 17 or 20 for 1.7 and 2.0.
        if (!double.IsFinite(p.ZoomPercent) || p.ZoomPercent is < 8 or > 6400 || p.StartPage is < 1 or > 2000 || p.Copies is < 1 or > 999 || p.PdfVersion is not (17 or 20)) throw new LayoutException("Output zoom must be 8-6,400%, initial page 1-2,000, copies 1-999 and PDF version 1.7 or 2.0. The initial page must also exist in the actual output.");
        if (!DocumentDelivery.Layouts.Contains(p.PageLayout) || !DocumentDelivery.Modes.Contains(p.PageMode) || !DocumentDelivery.Zooms.Contains(p.Zoom) || !new[] { "UseNone", "UseOutlines", "UseThumbs", "UseOC" }.Contains(p.NonFullScreen) || !new[] { "L2R", "R2L" }.Contains(p.Direction) || !new[] { "None", "AppDefault" }.Contains(p.PrintScaling) || !new[] { "Simplex", "DuplexFlipShortEdge", "DuplexFlipLongEdge" }.Contains(p.Duplex) || !new[] { "True", "False", "Unknown" }.Contains(p.Trapped)) throw new LayoutException("Choose the supported PDF initial-view and print-preference options.");
        // Because && binds tighter than ||, the tag pattern runs only for non-empty languages:
        // blank passes, "en-GB" matches, a single letter fails.
        if (p.Language is null || p.Language.Length > 100 || p.Language.Length > 0 && !Regex.IsMatch(p.Language, "^[A-Za-z]{2,8}(-[A-Za-z0-9]{1,8})*$") || p.PrintRange is null || p.PrintRange.Length > 8000) throw new LayoutException("Use a language tag such as en-GB (or blank) and a print range of at most 8,000 characters.");
    }
}

public sealed record WorkflowDeliveredPdf(string Path, string Sha256, long Bytes, bool SecurityRequested);

/// <summary>The audited outputs of one grouped package.</summary>
public sealed record WorkflowDeliveryReceipt(int Version, string PolicySha256, string PreparedPrinterSha256, string OutputCheckReportSha256, WorkflowDeliveredPdf Printer, WorkflowDeliveredPdf? CustomerProof, ProofOptions ProofOptions, string CheckScope, bool GeneratedProofIsApproval = false, ProductionReleaseReview? ReleaseReview = null);
