namespace RMS.GrpcService.Models;

// An image of a checkpoint visit: a TbMedia id and the media's name.
public class ImagesModel
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}
