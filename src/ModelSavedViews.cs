/*
 * Pairs a design model with saved view names; the list starts empty, so names can be added
 * immediately.
 */
using System.Collections.Generic;

namespace WelleZo
{
    public class ModelSavedViews
    {
        public Bentley.DgnPlatformNET.DgnModel designModel;
        public List<string> savedViewNames;

        public ModelSavedViews()
        {
            designModel = null;
            savedViewNames = new List<string>();
        }
    }
}
