/*
 * Records holding a named PDF snapshot with its layout, and connection folder, port, token file.
 */
using System.Globalization;using System.IO;using System.Net;using System.Security.Cryptography;
namespace RenraVik.App;
sealed record SharedSnapshot(string Name,byte[] Pdf,RenraVik.Core.LayoutSettings Layout);
sealed record SharedConnection(string Folder,int Port=8766,string? TokenFile=null);
