using System.Collections.Generic;
namespace Melvavan.ImageViewer.Model
{
    public interface ISopSeries
    {
        string Modality { get; }

        /// <summary>
        /// Values come in the order the instances were added.
        /// </summary>
        Dictionary<string, ISopInstance> Instances { get; }
    }
}
