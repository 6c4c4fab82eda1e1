using System;
using System.Collections.Generic;
using PRILERO.Core.Classification;

namespace PRILERO.Core.Interface
{
    /// <summary>One category section in the PRILERO panel.</summary>
    public enum GridSection { Groups, Tools, Containers, Consumables, Fuels, Reagents, Other }

    /// <summary>The lit piece of a marked button.</summary>
    public enum GridMark { None, Box, Square }




}
