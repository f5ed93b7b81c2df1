using System.Collections.Generic;
namespace Melvavan.ImageViewer.Model
{
    public class MSeries : ISopSeries
    {
        private readonly string _modality;
        private readonly Dictionary<string, ISopInstance> _instances = new Dictionary<string, ISopInstance>();

        public MSeries(string modality)
        {
            _modality = modality;
        }

        public string Modality
        {
            get { return _modality; }
        }

        /// <summary>
        /// Callers add the instances; only adding keeps Values in the order they were added.
        /// </summary>
        public Dictionary<string, ISopInstance> Instances
        {
            get { return _instances; }
        }
    }
}
