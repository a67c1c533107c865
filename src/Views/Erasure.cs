namespace Garmeza.Gui.Views;

// What removing a recording means for the files: binned where the platform knew how, or
// permanently when it did not or was told to, with the outcome explained either way.
public sealed record Erasure(IReadOnlyList<string> Binned, IReadOnlyList<string> Destroyed,
	IReadOnlyList<string> Kept, bool Declined)
{
	/// <summary>
	/// A fresh list on every read; the two parts never overlap, since Sort takes Destroyed as
	/// absent paths minus the binned ones.
	/// </summary>
	public IReadOnlyList<string> Gone => Binned.Concat(Destroyed).ToList();

	// What both rails' file-erasure paths answer once the work ran: what happened, or what
	// happened not. Done covers a caller that already survived its own failure.
	public static Erasure Of(IReadOnlyList<string> paths, bool toBin, bool done) => done
		? toBin ? new(paths, [], [], false) : new([], paths, [], false)
		: new([], [], paths, false);

	// Sorts files by their fate: a path already gone means an earlier attempt got there,
	// never a failure; what is left is binned when that was asked and binnable, or removed.
	// Declined is a request the platform refused rather than one that could not work, and
	// the one case left that says so.
	public static Erasure Sort(IReadOnlyList<string> paths, bool toBin, bool declined,
		Func<string, bool> exists, Func<string, bool> inBin)
	{
		var present = paths.Where(exists).ToList();

		// Paths that no longer exist count as done; Except also drops duplicate paths from the
		// absent list.
		var absent = paths.Except(present).ToList();

		// The whole ask separates into what can be put in the bin and what cannot. With no
		// platform that bins, every path lands in Destroyed.
		var binned = toBin ? absent.Where(inBin).ToList() : [];

		// Present files are kept; Declined is only reported when the refusal actually left a file
		// behind.
		return new Erasure(binned, absent.Except(binned).ToList(), present,
			declined && present.Count > 0);
	}
}
