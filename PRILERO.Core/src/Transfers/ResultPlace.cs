/*
 * Holds a destination as a chest plus an optional sorter label and turns it into a Message a host
 * can render. A missing chest, or a closed one with a blank name, is said as nearby; an open chest
 * is said as this chest; any other chest uses its own wording. When a label is present, that
 * result is wrapped in the labeled wording.
 */
namespace PRILERO.Core.Transfers;
using System;
using PRILERO.Core.Interface;
using PRILERO.Core.Messages;
///A plain description of a place a stack was put: the container, and optionally
///the label a sorter told us it sorts by. This is what RunReport knows
///about a destination - never a host's way of saying it.
public sealed class ResultPlace:IEquatable<ResultPlace>
{
	public static ResultPlace Gone{ get; }=new(null,null);
	ResultPlace(ChestName chest,string label)
	{
		Chest=chest;
		// Blank or whitespace labels become null, so Said, Equals and GetHashCode treat them
		// exactly like no label.
		Label=string.IsNullOrWhiteSpace(label)?null:label;
	}
	///The chest the stack is in, as the package itself sees it (Core).
	public static ResultPlace Of(ChestName chest,string label=null)=>new(chest,label);
	///The container, as the transfer sees it. Null for a destination with no
	///chest behind it.
	public ChestName Chest{ get; }
	///The name a sorter told us it sorts by, for a place sorted by name.
	public string Label{ get; }
	///Where it is, as a host would say it. A chest that is open says "this
	///chest" and never repeats a name that may carry formatting: that is the
	///chest the player is holding. One that was not opened says which
	///one by its name. One with no name, and a place with no chest on the
	///other end at all - a stack that went nowhere, or one touched nothing
	///could find - is said as nearby.
	public Message Said
	{
		get
		{
			// The null test comes first so Chest.IsOpen is never read on a missing chest; an open
			// chest is said as this chest even when it has a name.
			var where=Chest==null||(!Chest.IsOpen&&string.IsNullOrWhiteSpace(Chest.Name))
				?Message.Of("prilero_result_place_nearby")
				:Chest.IsOpen?Message.Of("prilero_result_place_this"):Chest.Said;
			return Label==null?where:Message.Of("prilero_result_place_labeled")
				.With("chest",where).With("label",Label);
		}
	}
	public bool Equals(ResultPlace other)=>other!=null&&
		Equals(other.Chest,Chest)&&other.Label==Label;
	public override bool Equals(object obj)=>Equals(obj as ResultPlace);
	/// <summary>
	/// Label hashes with the ordinal comparer to match the ordinal == in Equals; a null part
	/// contributes 0, so XOR leaves the other part's hash.
	/// </summary>
	public override int GetHashCode()=>(Chest?.GetHashCode()??0)^
		(Label==null?0:StringComparer.Ordinal.GetHashCode(Label));
	public override string ToString()=>(Chest?.ToString()??"(nearby)")+
		(Label==null?"":" · "+Label);
}
