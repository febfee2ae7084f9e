/*
 * Holds access tokens and storage account settings for several cloud providers as string
 * properties, each starting as an empty string rather than null, and can hand out a detached copy
 * of itself.
 */
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;
using Avalonia.Media;
using Lorrino.Services;

namespace Lorrino.Services;

public class CloudConfig
{
    public string GoogleDriveToken { get; set; } = "";
    public string OneDriveToken { get; set; } = "";
    public string DropboxToken { get; set; } = "";
    
    // S3 Compatible Settings
    public string S3Bucket { get; set; } = "";
    public string S3Region { get; set; } = "";
    public string S3AccessKey { get; set; } = "";
    public string S3SecretKey { get; set; } = "";
    
    // Azure Storage
    public string AzureAccount { get; set; } = "";
    public string AzureContainer { get; set; } = "";
    public string AzureAccessKey { get; set; } = "";
    
    // Backblaze B2
    public string BackblazeB2KeyId { get; set; } = "";
    public string BackblazeB2ApplicationKey { get; set; } = "";
    public string BackblazeB2Bucket { get; set; } = "";
    public string BackblazeB2Region { get; set; } = "";
    
    // Custom S3 Compatible
    public string CustomS3Endpoint { get; set; } = "";
    public string CustomS3Bucket { get; set; } = "";
    public string CustomS3Region { get; set; } = "";
    public string CustomS3AccessKey { get; set; } = "";
    public string CustomS3SecretKey { get; set; } = "";

    /// <summary>
    /// MemberwiseClone copies each property's backing field; since every property here is a string
    /// and strings are immutable, setting properties on the copy never alters the original.
    /// </summary>
    internal CloudConfig Snapshot()
    {
        return (CloudConfig)MemberwiseClone();
    }
}
