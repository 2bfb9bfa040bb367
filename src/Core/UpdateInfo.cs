/*
 * Holds init-only strings describing an available release; PackageUrl is computed on each read
 * from the folder and package name rather than stored.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyneNia.Core;

public sealed class UpdateInfo
{
    public string Current { get; init; }
    public string Latest { get; init; }
    public bool IsNewer { get; init; }
    public string Platform { get; init; }
    public string FolderUrl { get; init; }
    public string PackageName { get; init; }
    /// <summary>
    /// Joins with one slash, so a FolderUrl ending in "/" gives a doubled slash.
    /// </summary>
    public string PackageUrl => FolderUrl + "/" + PackageName;
    public string Sha256 { get; init; }
    public string Notes { get; init; }
}
