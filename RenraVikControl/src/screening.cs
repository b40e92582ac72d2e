using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenraVik.BundleQueue;
using RenraVik.Core;
using RenraVik.Intake;
using RenraVik.Pdf;
using RenraVik.PrintIntelligence;
using RenraVik.Workflow;

namespace RenraVik.Control;
