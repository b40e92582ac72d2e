/*
 * Checks a prepared print job, an equipment profile and a chosen route, and collects every problem
 * rather than stopping at the first. Structurally broken input throws PrintIntelligenceException:
 * null arguments, null or duplicate profile entries, null pages, or undefined evidence sources.
 * Everything else becomes an Error or Warning issue with a suggested fix. Later checks guard their
 * own preconditions; for example, size checks run only when the stock was found. The result
 * carries the issues, a physical sheet count, and a summary that reads as needing attention
 * whenever any Error exists.
 */
namespace RenraVik.PrintIntelligence;

/// <summary>
/// Evaluates route-critical conditions. It is pure, deterministic and hardware-free.
/// </summary>
public static class RouteValidator
{
    public static RouteValidation Validate(PreparedPrintJob job, EquipmentProfile equipment, RouteSelection route)
    {
        ArgumentNullException.ThrowIfNull(job);
        ArgumentNullException.ThrowIfNull(equipment);
        ArgumentNullException.ThrowIfNull(route);

        // These conditions throw instead of being reported because later steps dereference these
        // members without further null checks. The null-entry tests come before the ID projections
        // in the || chain, so s.Id and t.Id are never read from a null entry. Unique IDs also mean
        // the SingleOrDefault lookups below cannot throw on duplicates.
        if (equipment.Online is null || equipment.DuplexModes is null || equipment.Finishing is null
            || equipment.MaximumWeightGsm is null || equipment.UnprintableEdgeMm is null || equipment.MaximumStapledSheets is null
            || equipment.Stocks is null || equipment.Trays is null
            || equipment.Stocks.Any(s => s is null) || equipment.Trays.Any(t => t is null || t.LoadedStockId is null || t.RemainingSheets is null)
            || equipment.Stocks.Select(s => s.Id).Distinct().Count() != equipment.Stocks.Length
            || equipment.Trays.Select(t => t.Id).Distinct().Count() != equipment.Trays.Length)
        {
            throw new PrintIntelligenceException("profile-invalid", "Equipment requires unique stock and tray IDs and explicit capability evidence. Unknown values must use EvidenceSource.Unknown; omitted objects are not valid.");
        }
        // A null Pages array is allowed here and reported later as a page-count error. Only null
        // entries throw, because the per-page loop reads their fields.
        if (job.Pages?.Any(p => p is null) == true)
        {
            throw new PrintIntelligenceException("job-invalid", "Prepared pages must be complete records with page numbers and dimensions.");
        }
        // Enum.IsDefined rejects integers cast to EvidenceSource that are not declared members.
        // For example, a source of (EvidenceSource)99 throws here instead of being treated as some
        // level of evidence.
        if (new[] { equipment.Online.Source, equipment.DuplexModes.Source, equipment.Finishing.Source, equipment.MaximumWeightGsm.Source, equipment.UnprintableEdgeMm.Source, equipment.MaximumStapledSheets.Source }
            .Concat(equipment.Trays.SelectMany(t => new[] { t.LoadedStockId.Source, t.RemainingSheets.Source }))
            .Any(e => !Enum.IsDefined(e)))
        {
            throw new PrintIntelligenceException("profile-invalid", "Evidence must be Unknown, Configured, Observed or OperatorConfirmed. Invalid evidence values cannot establish device capabilities.");
        }

        // Error and Warn append to one shared list, and only Error can attach a page number. The
        // final summary depends only on whether any Error was added.
        var issues = new List<RouteIssue>();
        void Error(string code, string problem, string fix, int? page = null) => issues.Add(new(code, IssueSeverity.Error, problem, fix, page));
        void Warn(string code, string problem, string fix) => issues.Add(new(code, IssueSeverity.Warning, problem, fix, null));

        // Non-simulation equipment is still checked in full, but it always gets this error, so it
        // can never reach the ready summary.
        if (!equipment.SimulationOnly)
        {
            Error("simulation-only", "This module has no tested hardware adapter.", "Use simulation equipment. No real print submission is available in this build.");
        }
        if (string.IsNullOrWhiteSpace(job.JobId) || job.JobId.Length > 200)
        {
            Error("job-id", "A stable job ID is required (up to 200 characters).", "Assign an ID before dispatch.");
        }
        if (string.IsNullOrWhiteSpace(equipment.Id) || equipment.Stocks.Any(s => string.IsNullOrWhiteSpace(s.Id)) || equipment.Trays.Any(t => string.IsNullOrWhiteSpace(t.Id)))
        {
            Error("profile-id", "Equipment, tray and stock identifiers must be present.", "Assign stable IDs to each configured item.");
        }
        // A null, empty or over-2,000-page job all produce the same single error.
        if (job.Pages is null || job.Pages.Length == 0 || job.Pages.Length > 2000)
        {
            Error("page-count", "A prepared PDF must have 1–2,000 pages.", "Prepare a supported PDF in RenraVik.");
        }
        if (job.Copies is < 1 or > 10000)
        {
            Error("copies", "Copies must be between 1 and 10,000.", "Choose a quantity in this range.");
        }
        // The job's sheet count is used only when both page count and copies passed their range
        // checks; otherwise it is 0. For example, 0 copies gives 0 sheets, so the tray quantity
        // check below cannot also fail on out-of-range input.
        int physicalSheets = job.Pages is { Length: > 0 and <= 2000 } && job.Copies is >= 1 and <= 10000 ? job.PhysicalSheets : 0;

        // The tolerance absorbs floating-point rounding: 100.000001 passes and 99.99 fails. NaN
        // and infinities fail through IsFinite.
        if (!double.IsFinite(route.ScalePercent) || Math.Abs(route.ScalePercent - 100.0) > 0.00001)
        {
            Error("scaling", "Prepared printer pages must run at 100%; driver scaling changes trims and finishing alignment.", "Set Actual size (100%). If the sheet is wrong, return to RenraVik and regenerate it.");
        }
        if (!Enum.IsDefined(route.Duplex))
        {
            Error("duplex-value", "The selected duplex mode is invalid.", "Choose simplex, long-edge duplex or short-edge duplex.");
        }
        // Any route mode other than Simplex counts as two-sided, including an undefined value
        // already reported above. For example, a one-sided job routed as long-edge duplex is an
        // error.
        if (job.Duplex != (route.Duplex != DuplexMode.Simplex))
        {
            Error("duplex-job", "The route disagrees with the prepared job's one- or two-sided requirement.", "Use the prepared job's duplex requirement; check its numbered folding proof for the correct turning edge.");
        }
        // Value is read only once IsKnown holds, so unknown and offline equipment get separate
        // codes.
        if (!equipment.Online.IsKnown)
        {
            Error("online-unknown", "Equipment availability is unknown.", "Obtain an observed status or explicitly confirm availability before proceeding.");
        }
        else if (!equipment.Online.Value)
        {
            Error("offline", "The configured equipment is offline.", "Resolve the offline condition and refresh its status.");
        }

        // A known capability whose list is null counts as unsupported instead of throwing.
        if (!equipment.DuplexModes.IsKnown)
        {
            Error("duplex-unknown", "Duplex capability is unknown.", "Configure or confirm the equipment's supported sides and turning edges.");
        }
        else if (equipment.DuplexModes.Value is null || !equipment.DuplexModes.Value.Contains(route.Duplex))
        {
            Error("duplex-unsupported", "This duplex mode is not supported by the equipment profile.", "Select a supported mode or choose suitable equipment; do not silently change page pairing.");
        }
        // Finishing names are matched case-insensitively, so "Staple" matches "staple" in the
        // profile list.
        if (string.IsNullOrWhiteSpace(job.Finishing))
        {
            Error("finishing-empty", "The finishing requirement is missing.", "Choose none, staple or fold explicitly.");
        }
        else if (!equipment.Finishing.IsKnown)
        {
            Error("finishing-unknown", "Finisher capability is unknown.", "Confirm the finisher or choose a separately reviewed manual finishing workflow.");
        }
        else if (equipment.Finishing.Value is null || !equipment.Finishing.Value.Contains(job.Finishing, StringComparer.OrdinalIgnoreCase))
        {
            Error("finishing-unsupported", $"The equipment profile does not support '{job.Finishing}'.", "Choose equipped machinery or prepare a job with a reviewed manual finishing instruction.");
        }
        // Capacity is checked even when staple finishing is unsupported, but only when at least
        // one page exists. The limit is compared with the sheets in one set, not multiplied by
        // copies.
        if (string.Equals(job.Finishing, "staple", StringComparison.OrdinalIgnoreCase) && job.Pages is { Length: > 0 })
        {
            if (!equipment.MaximumStapledSheets.IsKnown)
            {
                Error("staple-unknown", "Stapling capacity is unknown.", "Enter the supported sheets per set for the selected paper weight.");
            }
            else if (job.SheetsPerCopy > equipment.MaximumStapledSheets.Value)
            {
                Error("staple-capacity", $"Each set needs {job.SheetsPerCopy} sheets; the configured limit is {equipment.MaximumStapledSheets.Value}.", "Reduce the set, change binding, or use equipment qualified for the thickness.");
            }
        }

        // IDs match by exact, case-sensitive string equality. A missing stock or tray yields null
        // and its own error, and the checks that depend on it are then skipped.
        MediaStock? stock = equipment.Stocks.SingleOrDefault(s => s.Id == route.StockId);
        PrinterTray? tray = equipment.Trays.SingleOrDefault(t => t.Id == route.TrayId);
        if (stock is null)
        {
            Error("stock", "The requested stock does not exist in this equipment profile.", "Choose a listed stock or add its exact size, weight and kind.");
        }
        if (tray is null)
        {
            Error("tray", "The requested tray does not exist in this equipment profile.", "Choose a listed tray.");
        }

        if (stock is not null)
        {
            // An invalid stock is reported, but the weight and size comparisons below still run
            // against its values.
            if (new[] { stock.WidthMm, stock.HeightMm, stock.WeightGsm }.Any(v => !double.IsFinite(v) || v <= 0))
            {
                Error("stock-invalid", "Stock dimensions and weight must be positive finite numbers.", "Correct the stock profile.");
            }
            if (!equipment.MaximumWeightGsm.IsKnown)
            {
                Error("weight-unknown", "The supported paper weight is unknown.", "Enter a supported weight limit for this equipment; tray-specific weight limits remain to be qualified.");
            }
            else if (stock.WeightGsm > equipment.MaximumWeightGsm.Value)
            {
                Error("weight", $"{stock.WeightGsm:0.#} gsm exceeds the configured {equipment.MaximumWeightGsm.Value:0.#} gsm limit.", "Choose suitable stock or equipment.");
            }
            // Every page is compared, so a mismatched run reports one error per page, each tagged
            // with its page number.
            foreach (var page in job.Pages ?? [])
            {
                if (!double.IsFinite(page.WidthMm) || !double.IsFinite(page.HeightMm) || page.WidthMm <= 0 || page.HeightMm <= 0)
                {
                    Error("page-size-invalid", "A prepared page has invalid dimensions.", "Regenerate the PDF.", page.Number);
                }
                // Sizes within 0.2 mm in both directions match, so a 210.1 × 297 page fits 210 ×
                // 297 stock. A NaN page size makes both matches false and adds a media-size error
                // as well.
                bool matchesPortrait = Math.Abs(page.WidthMm - stock.WidthMm) < 0.2 && Math.Abs(page.HeightMm - stock.HeightMm) < 0.2;
                bool matchesRotated = Math.Abs(page.WidthMm - stock.HeightMm) < 0.2 && Math.Abs(page.HeightMm - stock.WidthMm) < 0.2;
                // A rotated match counts only when the route allows rotation. For example, a 297 ×
                // 210 page on 210 × 297 stock without RotateToFit is an error whose fix suggests
                // enabling rotation.
                if (!matchesPortrait && !(route.RotateToFit && matchesRotated))
                {
                    Error("media-size", $"Page {page.Number} is {page.WidthMm:0.##} × {page.HeightMm:0.##} mm; stock is {stock.WidthMm:0.##} × {stock.HeightMm:0.##} mm.", matchesRotated ? "Enable 90° media rotation and review feed orientation, or regenerate the prepared sheet." : "Select matching stock or regenerate the renravik. Automatic scaling is not allowed.", page.Number);
                }
            }
        }

        if (tray is not null)
        {
            // Contents stored only as Configured pass with a warning. Observed or
            // operator-confirmed contents that match the route's stock pass silently.
            if (!tray.LoadedStockId.IsKnown)
            {
                Error("tray-stock-unknown", $"{tray.Name}'s contents are unknown.", "Load the intended stock, then record an operator confirmation.");
            }
            else if (tray.LoadedStockId.Value != route.StockId)
            {
                Error("tray-stock", $"{tray.Name} contains a different stock according to its record.", "Select the correct tray or load and confirm the intended stock.");
            }
            else if (tray.LoadedStockId.Source == EvidenceSource.Configured)
            {
                Warn("configured-stock", "Tray stock is a saved configuration, not an observed or operator-confirmed load.", "Check the physical tray before real production. Acknowledge this limitation for simulation.");
            }
            // Unknown quantity is only a warning and does not block readiness. Its message quotes
            // physicalSheets, which is 0 when the page or copy checks failed. If 100 sheets are
            // needed and the tray records 80, the run fails.
            if (!tray.RemainingSheets.IsKnown)
            {
                Warn("quantity-unknown", "The available sheet count is unknown.", $"Confirm at least {physicalSheets} sheets plus planned waste are available.");
            }
            else if (tray.RemainingSheets.Value < physicalSheets)
            {
                Error("stock-quantity", $"The job needs {physicalSheets} sheets; this tray records {tray.RemainingSheets.Value}.", "Replenish and confirm the quantity or split the run deliberately.");
            }
        }

        // A zero margin needs no confirmation. Any positive margin requires the route's
        // confirmation; for example, a 5 mm edge left unconfirmed gives printable-review.
        if (!equipment.UnprintableEdgeMm.IsKnown)
        {
            Error("printable-unknown", "The printable-area margin is unknown.", "Configure the printer's unprintable edge before routing.");
        }
        else if (!double.IsFinite(equipment.UnprintableEdgeMm.Value) || equipment.UnprintableEdgeMm.Value < 0)
        {
            Error("printable-invalid", "The unprintable edge is invalid.", "Enter a finite margin of zero or more millimetres.");
        }
        else if (equipment.UnprintableEdgeMm.Value > 0 && !route.PrintableAreaConfirmed)
        {
            Error("printable-review", $"The device profile excludes {equipment.UnprintableEdgeMm.Value:0.##} mm at each edge. This module has not measured the PDF's ink bounds.", "Review the prepared sheet in RenraVik against this margin. Confirm only after checking that required artwork and marks fit.");
        }

        // This warning is always added, so every result contains at least one issue.
        Warn("simulation", "Simulation only: no printer, tray or finisher has been contacted. Configured capabilities are not hardware discoveries.", "Use the simulator to rehearse. A tested equipment adapter is needed for real production.");
        // In duplex, an odd page count leaves the last sheet of each copy one-sided; 7 pages give
        // a blank fourth back. This is a warning, not an error.
        if (job.Duplex && job.Pages is { Length: > 0 } && job.Pages.Length % 2 != 0)
        {
            Warn("blank-back", "The final sheet of each copy has a blank back.", "Confirm the prepared page order and blank side are intentional.");
        }

        // The summary depends only on Errors, so a result with warnings alone still reads as
        // ready.
        return new(issues.ToArray(), physicalSheets, issues.Any(i => i.Severity == IssueSeverity.Error)
            ? "Needs attention — see each problem and suggested fix."
            : $"Ready for simulation: {physicalSheets} physical sheets; no hardware will run.");
    }
}
