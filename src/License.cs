using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarroRex;

/// <summary>Is GarroRex Pro on?</summary>
public enum Plan { Free, Pro }

public sealed record GateResult(bool Allowed, string? Reason = null)
{
	public static readonly GateResult Ok = new(true);
}

public sealed record LicenseCheck(bool Valid, string Message, string? Owner = null, string? Order = null);

/// <summary>The one place GarroRex decides whether to do the work or sing for it.</summary>
public sealed class License
{
	public const int FreeActionsPerWeek = 5;

	public static readonly Uri StatusUrl = new("https://store.example/api/license/status");

	public static License Shared { get; } = new(
		Path.Combine(Prefs.ConfigDirectory, "license.json"),
		() => DateTime.Now,
		new GarroRexKeyVerifier(),
		new WebsitePurchase());

	private readonly string path;
	private readonly Func<DateTime> now;
	private readonly object gate = new();
	private State state;

	public ILicenseVerifier Verifier { get; }
	public IPurchaseFlow Purchase { get; }
	public event Action? Changed;

	public License(string path, Func<DateTime> now, ILicenseVerifier verifier, IPurchaseFlow purchase)
	{
		this.path = path;
		this.now = now;
		Verifier = verifier;
		Purchase = purchase;
		state = Load();

		// Shipping a new verification key must cut off keys made with the old one.
		if (state.Key != null && verifier is GarroRexKeyVerifier && !GarroRexKeyVerifier.Verify(state.Key).Valid)
		{
			// Clears the owner and order with the key so no Pro details remain on a Free plan.
			state.Key = state.Owner = state.Order = null;
			Save();
		}
	}

	public static bool Counts(OrbitMode mode) => true;

	public Plan Plan
	{
		get { lock (gate) return state.Key is null ? Plan.Free : Plan.Pro; }
	}

	public string? Owner
	{
		get { lock (gate) return state.Owner; }
	}

	/// <summary>Converts this week, counted in the clock the caller supplied — so a time machine in a test lands in the right week.</summary>
	public int UsedThisWeek
	{
		get { lock (gate) { Roll(); return state.Used; } }
	}

	/// <summary>
	/// Pro reports int.MaxValue rather than a count; Free never goes below zero even if Used
	/// overshoots.
	/// </summary>
	public int Remaining => Plan == Plan.Pro ? int.MaxValue : Math.Max(0, FreeActionsPerWeek - UsedThisWeek);

	/// <summary>When the count goes back to zero — rolled into the same fixed week the counter lives in.</summary>
	public DateTime ResetsAt
	{
		get { lock (gate) { Roll(); return state.WeekStart.AddDays(7); } }
	}

	/// <summary>The week the counter belongs to: starts Monday.</summary>
	public static DateTime WeekStart(DateTime moment)
	{
		var day = moment.Date;
		// Shifts DayOfWeek so Monday is 0 and Sunday is 6; a Sunday goes back six days, so a
		// Wednesday lands on the Monday two days before.
		var sinceMonday = ((int)day.DayOfWeek + 6) % 7;
		return day.AddDays(-sinceMonday);
	}

	public GateResult Check(OrbitMode mode, int fileCount)
	{
		if (Plan == Plan.Pro || !Counts(mode)) return GateResult.Ok;
		// The many-files rule is checked before the weekly count, so a batch is refused with that
		// reason even when actions remain.
		if (fileCount > 1) return new GateResult(false, "Many files at once is a Pro feature");
		if (Remaining <= 0) return new GateResult(false,
			$"You've used this week's {FreeActionsPerWeek} free actions — they come back {ResetsAt:dddd}");
		return GateResult.Ok;
	}

	public void Record(OrbitMode mode)
	{
		if (!Counts(mode)) return;
		lock (gate)
		{
			// Checked again under the lock so a key activated between Check and Record never adds
			// to the free count.
			if (state.Key != null) return; // Pro never counts
			Roll();
			state.Used++;
			Save();
		}
		// Raised outside the lock so handlers can read Plan or Remaining without waiting on the
		// lock they already hold.
		Changed?.Invoke();
	}

	public async Task<LicenseCheck> ActivateAsync(string key, CancellationToken cancellation = default)
	{
		var result = await Verifier.VerifyAsync(key.Trim(), cancellation);
		if (result.Valid)
		{
			lock (gate)
			{
				// The trimmed key is stored, matching what was verified, so the constructor's
				// re-check on the next launch sees the same text.
				state.Key = key.Trim();
				state.Owner = result.Owner;
				state.Order = result.Order;
				state.CheckedAt = now();
				Save();
			}
			Changed?.Invoke();
		}
		return result;
	}

	public void Deactivate()
	{
		lock (gate)
		{
			state.Key = state.Owner = state.Order = null;
			Save();
		}
		Changed?.Invoke();
	}

	/// <summary>One quiet look at the website, at most once a day (or when someone asks).</summary>
	public async Task<bool> CheckRevocationAsync(HttpClient? http = null, bool force = false)
	{
		if (state.Key is null) return false;

		// CheckedAt starts at DateTime.MinValue for a fresh state, so the first look is always
		// due.
		var due = now() - state.CheckedAt >= TimeSpan.FromDays(1);
		if (!(force || due))
		{
			return true;
		}

		try
		{
			var client = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(3) };

			var reply = await client.GetAsync($"{StatusUrl}?key={Uri.EscapeDataString(state.Key)}");
			if (!reply.IsSuccessStatusCode)
			{
				// A non-success reply leaves CheckedAt alone, so the next call tries again instead
				// of waiting a day.
				return true; // server's down — keep converting
			}

			var body = await reply.Content.ReadAsStringAsync();
			var json = JsonDocument.Parse(body).RootElement;
			// Only an explicit "free" plan revokes; any other value, or a missing property landing
			// in the catch, keeps Pro.
			if (json.GetProperty("plan").GetString() == "free")
			{
				Deactivate();
				return false;
			}

			lock (gate) state.CheckedAt = now();
			// Saved outside the lock, unlike the other writes.
			Save();
			return true;
		}
		catch
		{
			return true; // can't reach it — keep converting
		}
	}

	private sealed class State
	{
		public DateTime WeekStart { get; set; }
		public int Used { get; set; }
		public string? Key { get; set; }
		public string? Owner { get; set; }
		public string? Order { get; set; }
		public DateTime CheckedAt { get; set; }
	}

	private void Roll()
	{
		var thisWeek = WeekStart(now());
		// The count resets only when the computed Monday differs from the stored one, so a clock
		// moved backwards into an earlier week also clears it.
		if (state.WeekStart == thisWeek) return;
		state.WeekStart = thisWeek;
		state.Used = 0;
		Save();
	}

	private State Load()
	{
		try
		{
			// A file holding the JSON literal null gives a fresh state instead of a null one.
			if (File.Exists(path)) return JsonSerializer.Deserialize<State>(File.ReadAllText(path)) ?? new State();
		}
		catch { /* a broken licence file can't cost anyone their converting */ }
		return new State();
	}

	private void Save()
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			File.WriteAllText(path, JsonSerializer.Serialize(state));
		}
		catch { }
	}
}
