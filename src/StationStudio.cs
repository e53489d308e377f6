using System.Collections.Generic;
using System.Windows.Forms;

// MainFormV2.54.cs imports these namespaces but takes nothing from them; they are declared so the
// using directives stay valid.
namespace StationStudio
{
    namespace Modules
    {
    }
}

namespace WaterRocketGroundStation
{
    internal static class StationControlTree
    {
        /// <summary>
        /// The control itself, then every descendant depth-first, parents before their children.
        /// </summary>
        internal static IEnumerable<Control> DescendantsAndSelf(this Control root)
        {
            yield return root;
            foreach (Control child in root.Controls)
                foreach (Control nested in child.DescendantsAndSelf())
                    yield return nested;
        }
    }
}
