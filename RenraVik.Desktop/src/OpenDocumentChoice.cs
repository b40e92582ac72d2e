/*
 * Defines the entry used to list an open document for selection.
 */
using System.IO.Compression; using System.Text; using System.Text.Json; using System.Text.Json.Serialization;
using System.Windows.Media.Imaging; using Microsoft.Win32;
using RenraVik.BundleQueue; using RenraVik.Pdf; using RenraVik.WindowsDelivery; using RenraVik.WorkspaceClient; using SharedDesktop;
namespace RenraVik.App;
/// <summary>
/// ToString gives list text such as "Flyer · 4 pages" from the job's page count.
/// </summary>
internal record OpenDocumentChoice(Guid Id, string Name, PdfJob Document){public override string ToString()=>Name+" · "+Document.Pages.Count+" pages";}
