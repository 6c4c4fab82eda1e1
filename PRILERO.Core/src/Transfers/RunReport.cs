/*
 * Collects the outcome of one cleanup, stash or store-key run and turns it into a chat Message and
 * a line-by-line ResultSummary from the same counts. Callers report each stack while the run goes.
 * Moves also feed per-destination tallies through Place, and every counting call feeds per-item
 * tallies through Name. Parts orders the result lines, and Summary and Detail are both built on
 * it, so the two views always agree. Detail can regroup the moved line by destination when the
 * caller supplies a place-naming function.
 */
namespace PRILERO.Core.Transfers;
using System;
using System.Collections.Generic;
using System.Linq;
using PRILERO.Core.Interface;
using PRILERO.Core.Messages;
public sealed class RunReport
{
	/// <summary>
	/// A reason gets an entry only once it is counted, so Count falls back to 0 and Parts skips
	/// reasons that never occurred.
	/// </summary>
	private readonly Dictionary<RunReason,int> remaining=new();
	private readonly Dictionary<TransferRefusal,int> refused=new();
	/// <summary>
	/// Distinct chest-type names given with AzuExcluded, capped at MaximumExcludedTypes;
	/// excludedTypesMore records that another distinct name arrived after the cap.
	/// </summary>
	private readonly List<string> excludedTypes=new();
	public const int MaximumExcludedTypes=3;
	private bool excludedTypesMore;
	private readonly List<Message> notes=new();
	/// <summary>
	/// Stack ids already counted, so a stack seen twice adds to MovedStacks or MucMovedStacks only
	/// once.
	/// </summary>
	private readonly HashSet<Guid> movedStacks=new();
	private readonly HashSet<Guid> mucMovedStacks=new();
	/// <summary>
	/// Per-destination tallies in first-seen order, capped at MaximumPlaces. destinationIds keeps
	/// every distinct id, including those past the cap, so Places stays exact.
	/// </summary>
	private readonly List<Destination> destinations=new();
	private readonly HashSet<string> destinationIds=new(StringComparer.Ordinal);
	public const int MaximumName=40;
	public const int MaximumPlaces=64;
	public const int MaximumNamesPerLine=16;
	/// <summary>
	/// Set by any move without a destination; for the whole run it stops Placed from grouping lines
	/// by place.
	/// </summary>
	private bool unplaced;
	private sealed class Destination
	{
		internal int Stacks;
		internal readonly HashSet<Guid> Seen=new();
		internal readonly List<Tally> Items=new();
		internal string Id="";
	}
	/// <summary>
	/// Item tallies keyed by line kind and reason number (0 for Moved and Unconfirmed), each list
	/// capped at MaximumNamesPerLine distinct items.
	/// </summary>
	private readonly Dictionary<(ResultKind Kind,int Reason),List<Tally>> names=new();
	private sealed class Tally
	{
		internal int Stacks;
		internal int Units;
		internal string Item="";
	}
	/// <summary>
	/// Shared by every report: the ChestLimit wording quotes this number, so changing it changes
	/// how all later summaries word that reason.
	/// </summary>
	public static int SourcesPerRun{ get;set; }=64;
	/// <summary>
	/// Left and Skipped fix the order in which remaining reasons are listed; a reason in neither
	/// array, such as ChestUnreadable, is not listed by that loop.
	/// </summary>
	static readonly RunReason[] Left={
		RunReason.NoCapacity,RunReason.NoDestination,RunReason.AzuExcluded,
		RunReason.Held,RunReason.Unsupported,
		RunReason.MucBusy,RunReason.Budget,RunReason.ChestLimit,
		RunReason.CategoriesPending,RunReason.CategoriesServerFailed,
		RunReason.CategoriesFailed,RunReason.OptedOut
	};
	static readonly RunReason[] Skipped={
		RunReason.OtherOwnerNoMuc,RunReason.BothRemote,
		RunReason.OtherOwnerMucUnusable,RunReason.OtherOwnerMucSilent,
		RunReason.OtherOwnerMucChecking,RunReason.OtherOwnerFormatUnknown
	};
	readonly struct Part
	{
		internal Part(ResultKind kind,int reason,int count,Message label)
		{
			Kind=kind;Reason=reason;Count=count;Label=label;
		}
		internal ResultKind Kind{ get; }
		internal int Reason{ get; }
		internal int Count{ get; }
		internal Message Label{ get; }
	}
	RunReport(RunKind kind){ Kind=kind; }
	public static RunReport ForCleanup()=>new(RunKind.Cleanup);
	public static RunReport ForStash()=>new(RunKind.Stash);
	public static RunReport ForStoreKey()=>new(RunKind.StoreKey);
	/// <summary>
	/// Requires 0 ≤ handled ≤ inRange; Summary adds a range line only when ChestsInRange is
	/// strictly greater than ChestsHandled.
	/// </summary>
	public void Range(int inRange,int handled)
	{
		if(inRange<0||handled<0||handled>inRange)
			throw new ArgumentOutOfRangeException(nameof(handled));
		ChestsInRange=inRange;
		ChestsHandled=handled;
	}
	public int ChestsInRange{ get; private set; }
	public int ChestsHandled{ get; private set; }
	public int MovedStacks{ get; private set; }
	public int MovedUnits{ get; private set; }
	public int MucMovedStacks{ get; private set; }
	public int Unconfirmed{ get; private set; }
	public int MucUnconfirmed{ get; private set; }
	public int Refused=>refused.Values.Sum();
	public int Remaining=>remaining.Values.Sum();
	public int Count(RunReason reason)=>remaining.TryGetValue(reason,out int n)?n:0;
	public int Count(TransferRefusal reason)=>refused.TryGetValue(reason,out int n)?n:0;
	public RunKind Kind{ get; }
	public void Remain(RunReason reason,string item=null,string excludedFrom=null)
	{
		// Each call counts one stack; a given item name is tallied under the same reason so Detail
		// can list it.
		remaining[reason]=Count(reason)+1;
		Name(ResultKind.Remaining,(int)reason,item,1);
		if(reason!=RunReason.AzuExcluded||string.IsNullOrWhiteSpace(excludedFrom))
			return;
		// Repeats are ignored before the cap check: A, B, A, C, D keeps A, B and C, then sets
		// excludedTypesMore because D is new.
		if(excludedTypes.Contains(excludedFrom))
			return;
		if(excludedTypes.Count<MaximumExcludedTypes)
			excludedTypes.Add(excludedFrom);
		else
			excludedTypesMore=true;
	}
	///The names given with AzuExcluded, in the order given, at most
	///MaximumExcludedTypes. Exposed so a host can render a summary whose own
	///lines carry items rather than destination names: host-rendered
	///summaries already work this way, and PRILERO.Core stays free of UI strings.
	public IReadOnlyList<string> ExcludedChestTypes=>excludedTypes;
	Message ReasonInRun(RunReason reason)
	{
		//The single Reason(RunReason) cannot say WHICH type: a player with
		//several restricted chests in range saw "an Azure chest without importing
		//that chest type" with no way to learn which. The name is bound the same
		//way an item name is: at most MaximumName characters, talk cannot fill
		//a summary.
		if(reason!=RunReason.AzuExcluded||excludedTypes.Count==0)
			return Reason(reason);
		// Only the stored names are listed. When more existed, the "more" wording with a comma
		// list replaces the "and" list.
		var named=excludedTypes.Select(x=>ResultSummary.Bound(x,MaximumName));
		return excludedTypesMore
			?Message.Of("prilero_reason_azu_excluded_types_more").With(
				"types",MessageList.Of(ListKind.Comma,named))
			:Message.Of("prilero_reason_azu_excluded_types").With(
				"types",MessageList.Of(ListKind.And,named));
	}
	///Things said to the player instead of the ordinary result: a failure that
	///has nothing to move. The host renders them; the package does not.
	public IReadOnlyList<Message> Notes=>notes;
	public void Note(Message note)
	{
		notes.Add(note??throw new ArgumentNullException(nameof(note)));
	}
	public void Refuse(TransferRefusal reason,string item=null)
	{
		// None and Unconfirmed are not counted as refusals; unconfirmed stacks are counted through
		// Unconfirm instead.
		if(reason==TransferRefusal.None||reason==TransferRefusal.Unconfirmed)
			throw new ArgumentException("Not a refusal.",nameof(reason));
		refused[reason]=Count(reason)+1;
		Name(ResultKind.Refused,(int)reason,item,1);
	}
	public void Moved(int units,bool viaMuc=false,string item=null,Guid? stack=null,string destination=null)
	{
		//A key can straddle pages, and both pages are the same transfer: a stack
		//already counted by its id is not counted again.
		if(units<1)
			throw new ArgumentOutOfRangeException(nameof(units));
		// Units always add, even for a repeated stack id. For example, stack G moved as 3 units
		// and then as 2 gives MovedUnits 5 and MovedStacks 1. A move with no id always counts as a
		// new stack.
		MovedUnits+=units;
		if(!stack.HasValue||movedStacks.Add(stack.Value))
			MovedStacks++;
		if(viaMuc&&(!stack.HasValue||mucMovedStacks.Add(stack.Value)))
			MucMovedStacks++;
		// Moved rows use reason 0, and their Units are what Detail shows beside each moved item.
		Name(ResultKind.Moved,0,item,units);
		Place(destination,item,units,stack);
	}
	///Map ids behind the places, without double-counting a chest behind several
	///doors or in several phases.
	public int Places=>destinationIds.Count;
	void Place(string destination,string item,int units,Guid? stack)
	{
		//Stacks are counted once per destination even when they come from two
		//sources - a transfer that straddles two phases. Items follow
		//the place and are not a count of the whole run.
		if(destination==null)
		{
			//A move without a single answer - more than one place among its
			//sources (cross-type ACT) - cannot be the summary's only result line:
			//its numbers already fold that move into the places that answer it.
			unplaced=true;
			return;
		}
		// The id is recorded before the cap check, so a destination beyond MaximumPlaces still
		// counts in Places and later appears in the "more places" line.
		destinationIds.Add(destination);
		var place=destinations.Find(x=>StringComparer.Ordinal.Equals(x.Id,destination));
		if(place==null)
		{
			// Past the cap, the move is left out of the per-place rows only; the run totals were
			// already raised by Moved.
			if(destinations.Count==MaximumPlaces) return;
			destinations.Add(place=new Destination{Id=destination});
		}
		bool firstItem=!stack.HasValue||place.Seen.Add(stack.Value);
		if(firstItem) place.Stacks++;
		if(item==null) return;
		var row=place.Items.Find(x=>StringComparer.Ordinal.Equals(x.Item,item));
		if(row==null)
		{
			// Items past MaximumNamesPerLine at a place are not tallied by name; Detail covers
			// them through that line's remainder count.
			if(place.Items.Count==MaximumNamesPerLine) return;
			place.Items.Add(row=new Tally{Item=item});
		}
		//Once per place, like the place count above: a stack that straddles two
		//sources - two phases, or the two sides of an exchange - still stored
		//there once. Units are added on every sighting so no item goes missing.
		if(firstItem)row.Stacks++;
		row.Units+=units;
	}
	public void Unconfirm(bool viaMuc=false,string item=null)
	{
		Unconfirmed++;
		// MucUnconfirmed being non-zero switches the unconfirmed line in Parts to its "via"
		// wording.
		if(viaMuc)MucUnconfirmed++;
		Name(ResultKind.Unconfirmed,0,item,1);
	}
	void Name(ResultKind kind,int reason,string item,int units)
	{
		// An unnamed outcome still counts in its totals but leaves no item row.
		if(item==null) return;
		if(!names.TryGetValue((kind,reason),out var list))
			names.Add((kind,reason),list=new List<Tally>());
		var row=list.Find(x=>StringComparer.Ordinal.Equals(x.Item,item));
		if(row==null)
		{
			// Once the list is full, new names are ignored while existing rows keep counting.
			if(list.Count==MaximumNamesPerLine) return;
			list.Add(row=new Tally{Item=item});
		}
		//One sighting, one count.
		row.Stacks++;
		row.Units+=units;
	}
	/// <summary>
	/// Builds the ordered lines shared by Summary and Detail. Moved comes first, then remaining
	/// reasons in Left-then-Skipped order, then unreadable chests, refusals sorted by enum value,
	/// unconfirmed stacks, and finally notes with a count of 0.
	/// </summary>
	List<Part> Parts()
	{
		var parts=new List<Part>();
		if(MovedStacks!=0)
			parts.Add(new(ResultKind.Moved,0,MovedStacks,MovedLabel()));
		foreach(var r in Left.Concat(Skipped).Where(x=>Count(x)!=0))
			parts.Add(new(ResultKind.Remaining,(int)r,Count(r),
				Stays(Count(r),ReasonInRun(r))));
		//A chest whose rows were unreadable is part of a result that has to
		//add up.
		int unreadable=Count(RunReason.ChestUnreadable);
		// ChestUnreadable is in neither Left nor Skipped, so it is added here with its own wording
		// instead of the Stays wording.
		if(unreadable!=0)parts.Add(new(
			ResultKind.Remaining,18,unreadable,
			Message.Of("prilero_result_unreadable").Count(unreadable)));
		foreach(var kv in refused.OrderBy(x=>x.Key))
			parts.Add(new(ResultKind.Refused,(int)kv.Key,kv.Value,
				Stays(kv.Value,Reason(kv.Key))));
		if(Unconfirmed!=0)
			parts.Add(new(ResultKind.Unconfirmed,0,Unconfirmed,
				MucUnconfirmed==0
					?Message.Of("prilero_result_unconfirmed").Count(Unconfirmed)
					:Message.Of("prilero_result_unconfirmed_via").Count(Unconfirmed)
						.With("via",Message.Of("prilero_result_via_muc").Count(MucUnconfirmed))));
		foreach(var note in notes)parts.Add(new Part(ResultKind.Notice,0,0,note));
		return parts;
	}
	/// <summary>
	/// StoreKey runs count as stashing too, so only Cleanup uses the moved and stays-in-place
	/// wordings.
	/// </summary>
	bool Stashing=>Kind!=RunKind.Cleanup;
	Message MovedLabel()=>MovedWords(
		Message.Of(Stashing
			?MucMovedStacks==0?"prilero_result_stashed":"prilero_result_stashed_via"
			:MucMovedStacks==0?"prilero_result_moved":"prilero_result_moved_via"));
	/// <summary>
	/// Same words as MovedLabel plus a places count; used only for the first line of a grouped
	/// Detail.
	/// </summary>
	Message PlacesLabel()=>MovedWords(
		Message.Of(Stashing
			?MucMovedStacks==0?"prilero_result_stashed_places":"prilero_result_stashed_places_via"
			:MucMovedStacks==0?"prilero_result_moved_places":"prilero_result_moved_places_via"))
		.With("places",Message.Of("prilero_result_places").Count(Places));
	Message MovedWords(Message key)
	{
		var words=key
			.With("stacks",Message.Of("prilero_result_stacks").Count(MovedStacks))
			.With("items",Message.Of("prilero_result_items").Count(MovedUnits));
		//A move prints the mode that found one of its chests, not a request
		//that went nowhere: learning that MUC was attempted is no use to a player.
		//Nothing is said when every chest was read locally.
		return MucMovedStacks==0
			?words
			:words.With("via",Message.Of("prilero_result_via_muc").Count(MucMovedStacks));
	}
	/// <summary>
	/// Stashing says the stacks stay in the inventory; cleanup says they stay in place. Both attach
	/// the reason.
	/// </summary>
	Message Stays(int stacks,Message reason)=>Message.Of(
		Stashing?"prilero_result_stays_inventory":"prilero_result_stays_place")
		.Count(stacks).With("reason",reason);
	public ResultSummary Detail(
		Func<string,string> itemName=null,
		int maximumLines=8,
		int namesPerLine=4,
		Func<string,ResultPlace> placeName=null)
	{
		// namesPerLine 0 is allowed and gives lines with no item names, so every stack goes to the
		// remainder.
		if(maximumLines<1) throw new ArgumentOutOfRangeException(nameof(maximumLines));
		if(namesPerLine<0) throw new ArgumentOutOfRangeException(nameof(namesPerLine));
		//One source, so the player sees the same numbers in chat and on the UI and
		//can be sure every move was accounted for. Each UI line carries real
		//item names rather than the destination name a host would label a line with,
		//which a host that wanted both had to rebuild anyway.
		var all=new List<ResultLine>();
		foreach(var part in Parts())
		{
			// Rows are looked up by the part's kind and reason number, the same key Name stored
			// them under.
			var rows=names.TryGetValue((part.Kind,part.Reason),out var l)
				?l.Take(namesPerLine).ToArray()
				:Array.Empty<Tally>();
			// Moved lines show units per item; every other line shows sightings per item.
			var items=Shown(rows,itemName,part.Kind==ResultKind.Moved);
			// The last argument counts the line's stacks that the shown names do not cover,
			// clamped at 0 because named sightings can exceed the deduplicated stack count.
			all.Add(new ResultLine(
				part.Kind,
				part.Kind==ResultKind.Remaining?(RunReason)part.Reason:null,
				part.Kind==ResultKind.Refused?(TransferRefusal)part.Reason:null,
				part.Count,
				part.Label,
				items,
				Math.Max(0,part.Count-rows.Sum(x=>x.Stacks))));
		}
		//Where each stack was put is the detail a player needs when a chest is
		//not wholly one item - a cross-type move, or a key that finished in
		//another chest.
		if(placeName!=null)
		{
			// When grouping does not apply, Placed returns null and the ordinary capped lines
			// below are used.
			var grouped=Placed(all,maximumLines,itemName,namesPerLine,placeName);
			if(grouped!=null) return new ResultSummary(Kind,Summary(),grouped);
		}
		// Notices are kept first within the cap and placed last. For example, maximumLines 8 with
		// 2 notes and 10 other lines keeps 6 others plus the 2 notes, and earlier is 4.
		var notes=all.Where(x=>x.Kind==ResultKind.Notice).Take(maximumLines).ToList();
		var lines=all.Where(x=>x.Kind!=ResultKind.Notice)
			.Take(maximumLines-notes.Count).Concat(notes).ToList();
		int earlier=all.Count-lines.Count;
		return new ResultSummary(Kind,Summary(),lines,earlier);
	}
	//An item name as the game gives it into a small per-line list: at most
	//MaximumName characters (the simple summary's own bound), nothing else
	//changed, and a name the mapping has nothing for is shown as the raw
	//identifier, unchanged.
	static ResultItem[] Shown(IEnumerable<Tally> rows,Func<string,string> itemName,
		bool units)=>rows.Select(x=>new ResultItem(
			ResultSummary.Bound(Display(itemName,x.Item),MaximumName),
			units?x.Units:x.Stacks)).ToArray();
	///The results under a place line. Null where the plan does not
	///apply - no single answer, an explanation in place of the result, or a
	///summary too small to hold a line a place - and the caller keeps the
	///ordinary lines. The wordings are injected: this package says nothing.
	List<ResultLine> Placed(List<ResultLine> lines,int maximumLines,
		Func<string,string> itemName,int namesPerLine,
		Func<string,ResultPlace> placeName)
	{
		// Grouping needs a move, every move placed, at least one recorded place, and the moved
		// line first.
		if(MovedStacks==0||unplaced||destinations.Count==0
			||lines.Count==0||lines[0].Kind!=ResultKind.Moved)
			return null;
		var rest=lines.Skip(1).ToList();
		// room is what is left of maximumLines after the moved line and all other non-place lines.
		int room=maximumLines-1-rest.Count;
		//More places than lines is a case the detail has to honestly say, not
		//hide behind the cap: one of the room goes to "and N more places".
		int shown=Places<=room&&destinations.Count==Places?Places:Math.Min(room-1,destinations.Count);
		if(shown<1)return null;
		var all=new List<ResultLine>{new ResultLine(ResultKind.Moved,null,null,
			lines[0].Count,lines[0].Label,Array.Empty<ResultItem>(),0,PlacesLabel())};
		foreach(var place in destinations.Take(shown))
		{
			var names=place.Items.Take(namesPerLine).ToArray();
			//A place with no name prints the map's words: "in this
			//chest" for the one still open, "in the chest you opened nearby"
			//beyond reach - never "to the -1,-1,-1 chest".
			Message said=(placeName(place.Id)??ResultPlace.Gone).Said;
			// A place line shows units per item, and as its remainder the place's stacks not
			// covered by the shown names.
			all.Add(new ResultLine(ResultKind.Place,null,null,place.Stacks,said,
				Shown(names,itemName,true),
				Math.Max(0,place.Stacks-names.Sum(x=>x.Stacks))));
		}
		// Places counts every distinct id, including those past MaximumPlaces, so not covers both
		// the capped and the unshown places.
		int not=Places-shown;
		if(not>0)all.Add(new ResultLine(ResultKind.MorePlaces,null,null,not,
			Message.Of("prilero_result_places_more").Count(not)));
		all.AddRange(rest);
		return all;
	}
	static string Display(Func<string,string> itemName,string item)
	{
		// A null mapping or a blank answer falls back to the raw item id.
		string name=itemName==null?null:itemName(item);
		return string.IsNullOrWhiteSpace(name)?item:name;
	}
	public Message Summary()
	{
		// The range note is appended after the Parts labels; when nothing moved, it alone can keep
		// the summary from being empty.
		var parts=Parts().Select(x=>x.Label).ToList();
		if(ChestsInRange>ChestsHandled)
			parts.Add(Message.Of("prilero_result_range").Count(ChestsInRange)
				.With("nearest",Message.Of("prilero_result_range_nearest").Count(ChestsHandled)));
		// Any move selects the summary wording, no parts at all selects the empty wording, and
		// otherwise the nothing-moved wording still lists why.
		if(MovedStacks!=0)
			return Message.Of("prilero_result_summary").With("parts",
				MessageList.Of(ListKind.Parts,parts));
		if(parts.Count==0)
			return Message.Of(Stashing?"prilero_result_empty_stash":"prilero_result_empty_cleanup");
		return Message.Of(Stashing?"prilero_result_nothing_stashed":"prilero_result_nothing_moved")
			.With("parts",MessageList.Of(ListKind.Parts,parts));
	}
	/// <summary>
	/// ChestLimit reads SourcesPerRun at call time; any reason without a case falls back to the
	/// check-failed wording.
	/// </summary>
	public static Message Reason(RunReason reason)=>reason switch
	{
		RunReason.NoCapacity=>Message.Of("prilero_reason_no_room"),
		RunReason.NoDestination=>Message.Of("prilero_reason_no_chest"),
		RunReason.AzuExcluded=>Message.Of("prilero_reason_azu_excluded"),
		RunReason.Held=>Message.Of("prilero_reason_held"),
		RunReason.Unsupported=>Message.Of("prilero_reason_protected"),
		RunReason.MucBusy=>Message.Of("prilero_reason_muc_busy"),
		RunReason.Budget=>Message.Of("prilero_reason_budget"),
		RunReason.ChestLimit=>Message.Of("prilero_reason_chest_limit").Count(SourcesPerRun),
		RunReason.OtherOwnerNoMuc=>Message.Of("prilero_reason_no_muc"),
		RunReason.BothRemote=>Message.Of("prilero_reason_both_remote"),
		RunReason.OtherOwnerMucUnusable=>Message.Of("prilero_reason_muc_unusable"),
		RunReason.OtherOwnerMucSilent=>Message.Of("prilero_reason_muc_silent"),
		RunReason.OtherOwnerMucChecking=>Message.Of("prilero_reason_muc_checking"),
		RunReason.OtherOwnerFormatUnknown=>Message.Of("prilero_reason_muc_format"),
		RunReason.CategoriesPending=>Message.Of("prilero_reason_categories_loading"),
		RunReason.CategoriesServerFailed=>Message.Of("prilero_reason_categories_server_failed"),
		RunReason.CategoriesFailed=>Message.Of("prilero_reason_categories_failed"),
		//A chest the player turned off is that placement preference,
		//not a failure - and the option's name comes from the host's mapping,
		//as the transfer cap's count does, rather than being typed here.
		RunReason.OptedOut=>Message.Of("prilero_reason_opted_out").With(
			"option",Message.Of("prilero_cleanup_optout")),
		RunReason.ChestUnreadable=>Message.Of("prilero_reason_unreadable"),
		_=>Message.Of("prilero_refusal_check_failed")
	};
	/// <summary>
	/// NoCapacity and Protected reuse the run-reason wordings; None, Unconfirmed and any other
	/// value fall to check-failed.
	/// </summary>
	public static Message Reason(TransferRefusal reason)=>reason switch
	{
		TransferRefusal.InventoryChanged=>Message.Of("prilero_refusal_chest_changed"),
		TransferRefusal.OwnerChanged=>Message.Of("prilero_refusal_owner_changed"),
		TransferRefusal.PolicyChanged=>Message.Of("prilero_refusal_policy_changed"),
		TransferRefusal.RuleMismatch=>Message.Of("prilero_refusal_rules_changed"),
		TransferRefusal.AccessDenied=>Message.Of("prilero_refusal_no_access"),
		TransferRefusal.NoCapacity=>Message.Of("prilero_reason_no_room"),
		TransferRefusal.Protected=>Message.Of("prilero_reason_protected"),
		TransferRefusal.Disconnected=>Message.Of("prilero_refusal_left_world"),
		TransferRefusal.Expired=>Message.Of("prilero_refusal_expired"),
		TransferRefusal.UnsupportedCapability=>Message.Of("prilero_refusal_unsupported"),
		TransferRefusal.UnsupportedAuthority=>Message.Of("prilero_refusal_not_owner"),
		//A stack was not moved because the other side was busy - not a
		//malfunction, so it is not said as "check failed".
		TransferRefusal.Busy=>Message.Of("prilero_refusal_muc_refused"),
		TransferRefusal.TurnedOff=>Message.Of("prilero_refusal_turned_off"),
		_=>Message.Of("prilero_refusal_check_failed")
	};
}
