using System;
using RenraVik.Core;

namespace RenraVik.Control;

/// <summary>
/// The Suite's own job record. It holds the job's <see cref="LayoutSettings"/> under the job's own
/// identity, together with its artifacts and history.
/// </summary>
public record SuiteJob(
    string Id,
    int Revision,
    string Title,
    DateTimeOffset CreatedUtc,
    string SourceArtifactId,
    LayoutSettings Layout,
    SuiteArtifact[] Artifacts,
    SuiteEvent[] History,
    int SchemaVersion = 1,
    string? DesignArtifactId = null);

/// <summary>One entry in the job's history.</summary>
public record SuiteEvent(int Revision, DateTimeOffset AtUtc, string Operation, string Detail);
