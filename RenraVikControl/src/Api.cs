/*
 * Declares positional records holding a bundle review with its source checksums and output files,
 * a stored job revision with request key and hash, and a versioned workspace identity.
 */
using System.Buffers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Output = System.Console;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.BundleQueue;
using RenraVik.Intake;
using DesktopInterchange;
using RenraVik.PrintIntelligence;
using RenraVik.Workflow;
using Designer = RenraVik.Designer;
using System.IO.Compression;

namespace RenraVik.Control;

record IndexedBundleSourceReview(string JobId,int Revision,string SourceId,string Sha256);
record IndexedBundleArtifact(string Id,string Name,string Sha256,long Bytes);
/// <summary>
/// Record equality compares the array fields by reference, so two reviews with equal contents in
/// separate arrays are not equal.
/// </summary>
record IndexedBundleReview(int Version,string JobId,string Fingerprint,IndexedBundle.Options Settings,IndexedBundle.Entry[] Entries,string[] Findings,IndexedBundleSourceReview[] Sources,IndexedBundleArtifact[] Files);
record StoredRevision(SuiteJob Job,string RequestKey,string RequestHash);
record WorkspaceIdentity(int Version,string WorkspaceId,string Sha256);
