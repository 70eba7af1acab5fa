using ImageMagick;

namespace GarroRex;

/// <summary>Finds faces with the face model.</summary>
public static class FaceDetector
{
    public static bool IsAvailable => throw new NotImplementedException();
    public static List<(double X, double Y, double Width, double Height)> Detect(MagickImage image) => throw new NotImplementedException();
}
