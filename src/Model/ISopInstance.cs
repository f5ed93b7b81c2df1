namespace Melvavan.ImageViewer.Model
{
    public enum InstanceSourceType
    {
        Local,
        Remote
    }

    public interface ISopInstance
    {
        InstanceSourceType SourceType { get; }

        bool Loaded { get; }

        void LoadFile();

        ImageDataset ImageDataset { get; }

        ISopSeries ParentSeries { get; }
    }
}
