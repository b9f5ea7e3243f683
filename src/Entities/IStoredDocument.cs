namespace RMS.GrpcService.Entities;

// A record that keeps one uploaded document (FileModel) under the upload folder.
public interface IStoredDocument
{
    string DocName { get; set; }
    string DocType { get; set; }
    string DocPath { get; set; }
}
