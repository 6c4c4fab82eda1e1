using System;
using System.Collections.Generic;
using System.Linq;
using PRILERO.Core.Classification;
using PRILERO.Core.Interface;

namespace PRILERO.Core.Transfers;

// the routing outcome for one item, plus one row per chest in range saying why it did or
// didn't take the item.
public enum PlacementOutcome { Goes, Kept, NoRoom, Stays, NoChest, OptedOut, NotReady, Blocked, Skipped, NoRule }
