/*
 * One interchange table: a header row and the data rows below it, each row a string array in
 * header order. Tabular reads and writes it as CSV or a one-sheet XLSX workbook.
 */
namespace DesktopInterchange;

public sealed record Table(string[] Headers, List<string[]> Rows);
