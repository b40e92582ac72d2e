/*
 * Positional records holding the arguments for the image-workshop prepare and extract commands;
 * only prepare carries a Project.
 */
using RenraVik.PrintIntelligence;
using RenraVik.Pdf;
using System.Text.Json;

namespace RenraVik.Control;

internal record ImageWorkshopPrepareArgs(
    string JobId,
    int ExpectedRevision,
    string IdempotencyKey,
    RenraVik.Pdf.ImageWorkshop.Project Project);

internal record ImageWorkshopExtractArgs(
    string JobId,
    int ExpectedRevision,
    string IdempotencyKey);
