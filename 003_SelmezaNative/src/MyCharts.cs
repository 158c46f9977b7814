/*
 * Stores saved charts and deletion markers as two JSON arrays in NativeStorage, and swaps
 * timestamped edits with another copy for syncing. Save and Delete stamp the current Unix time in
 * milliseconds and pass through Put, which rewrites both files. They then call the optional
 * changed callback; Merge does not. Edits reports changes newer than a cutoff, and Merge applies
 * incoming ones.
 */
namespace Selmeza.Native;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

using Selmeza.Contracts;

public sealed class MyCharts(NativeStorage storage, System.Action? changed = null) {
	private readonly NativeStorage storage = storage;
	private readonly System.Action? changed = changed;

	const string FileName = "charts.v1.json";
	const string DeletedFileName = "deleted-charts.v1.json";

	public List<SavedChart> List() {
		try {
			return Read();
		} catch (System.Exception) {
			return new List<SavedChart>();
		}
	}

	private List<SavedChart> Read() {
		// A missing file counts as an empty array. A root that is not an array throws. Intro
		// defaults to "" and updatedAt to 0.
		return (JsonNode.Parse(storage.Read(FileName) ?? "[]") as JsonArray
			?? throw new System.FormatException(FileName))
			.OfType<JsonObject>().Select(c => new SavedChart(
				c["id"]!.GetValue<string>(),
				c["name"]!.GetValue<string>(),
				c["intro"]?.GetValue<string>() ?? "",
				c["factionCount"]!.GetValue<int>(),
				c["width"]!.GetValue<int>(),
				c["height"]!.GetValue<int>(),
				c["text"]!.GetValue<string>(),
				c["updatedAt"]?.GetValue<long>() ?? 0
			)).ToList();
	}

	public List<DeletedChart> Deleted() {
		try {
			return (JsonNode.Parse(storage.Read(DeletedFileName) ?? "[]") as JsonArray ?? new JsonArray()).OfType<JsonObject>()
				.Select(d => new DeletedChart(
					d["id"]!.GetValue<string>(),
					d["updatedAt"]!.GetValue<long>()
				)).ToList();
		} catch (System.Exception) {
			return new List<DeletedChart>();
		}
	}

	public SavedChart? Find(string id)
		=> List().Find(c => c.Id == id);

	public void Save(SavedChart chart) {
		Put([chart with { UpdatedAt = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }], []);
		changed?.Invoke();
	}

	public void Delete(string id) {
		Put([], [new DeletedChart(id, System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())]);
		changed?.Invoke();
	}

	/// <summary>
	/// Charts stamped 0 report 1, so with after = 0 they still pass the filter. Deletion markers
	/// keep their own stamp.
	/// </summary>
	public List<SyncedChart> Edits(long after)
		=> List().Select(c => new SyncedChart {
			Id = c.Id, UpdatedAt = System.Math.Max(1L, c.UpdatedAt), Name = c.Name, Intro = c.Intro,
			FactionCount = c.FactionCount, Width = c.Width, Height = c.Height, Text = c.Text,
		}).Concat(Deleted().Select(d => new SyncedChart { Id = d.Id, UpdatedAt = d.UpdatedAt, Deleted = true }))
			.Where(c => c.UpdatedAt > after).OrderBy(c => c.UpdatedAt).ToList();

	public void Merge(IEnumerable<SyncedChart> incoming, long startedAt) {
		// Ids edited or deleted here after startedAt keep their local state; incoming entries for
		// them are dropped.
		var editedHere = List().Select(c => (c.Id, c.UpdatedAt))
			.Concat(Deleted().Select(d => (d.Id, d.UpdatedAt)))
			.Where(c => c.UpdatedAt > startedAt).Select(c => c.Id).ToHashSet();
		var picked = incoming.Where(c => !editedHere.Contains(c.Id)).ToList();
		if (picked.Count == 0) {
			return;
		}
		Put(picked.Where(c => !c.Deleted)
			.Select(c => new SavedChart(c.Id, c.Name, c.Intro, c.FactionCount, c.Width, c.Height, c.Text, c.UpdatedAt))
			.ToList(), picked.Where(c => c.Deleted)
			.Select(c => new DeletedChart(c.Id, c.UpdatedAt)).ToList());
	}

	private void Put(List<SavedChart> charts, List<DeletedChart> deletions) {
		// Read throws on a corrupt charts file, so Put fails instead of overwriting it.
		var current = Read();
		// Keeps existing order, drops deleted ids and swaps in replacements; new ids are appended
		// next.
		var list = current.Where(c => deletions.All(d => d.Id != c.Id)).Select(c => charts.Find(e => e.Id == c.Id) ?? c).ToList();
		list.AddRange(charts.Where(c => current.All(old => old.Id != c.Id)));
		storage.Write(FileName, new JsonArray(list.Select(c => (JsonNode)new JsonObject {
			["id"] = c.Id, ["name"] = c.Name, ["intro"] = c.Intro, ["factionCount"] = c.FactionCount,
			["width"] = c.Width, ["height"] = c.Height, ["text"] = c.Text, ["updatedAt"] = c.UpdatedAt,
		}).ToArray()).ToJsonString());
		// Saving an id clears its old deletion marker, and deleting it again replaces the marker.
		var ids = charts.Select(c => c.Id).Concat(deletions.Select(d => d.Id)).ToHashSet();
		storage.Write(DeletedFileName, new JsonArray(Deleted().Where(d => !ids.Contains(d.Id)).Concat(deletions)
			.Select(d => (JsonNode)new JsonObject { ["id"] = d.Id, ["updatedAt"] = d.UpdatedAt }).ToArray()).ToJsonString());
	}
}
