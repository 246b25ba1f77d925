/*
 * Builds, copies, serialises and restores a scoreboard: one line of counters per player plus a
 * flat list of damage shares that each line addresses by FirstShare and ShareCount. Fill reads a
 * Match into this shape and ApplyTo writes it back into a MatchStats, while Write and Read move it
 * across the wire. Lines are kept in strictly ascending player-id order, with at most 16 lines and
 * 48 shares per line and each value in 0..100000000. Write throws InvalidOperationException when
 * these rules are broken, and Read throws NetProtocolException for lines out of order.
 */
using System;
using System.Collections.Generic;
using NoQuarter.Model;

namespace NoQuarter.Net
{
	/// <summary>The scoreboard snapshot carried on the wire.</summary>
	public sealed class StatsBlock
	{
		public const int EveryTicks = 30;
		public const int RefreshTicks = 180;

		private const int MaxLines = 16;
		private const int MaxShares = 48;
		private const int MaxValue = 100000000;
		private const int MaxPlayerId = 65535;

		public readonly List<StatLine> Lines = new List<StatLine>();
		public readonly List<StatShare> Shares = new List<StatShare>();

		public void Clear()
		{
			Lines.Clear();
			Shares.Clear();
		}

		public void CopyFrom(StatsBlock other)
		{
			Clear();
			Lines.AddRange(other.Lines);
			Shares.AddRange(other.Shares);
		}

		/// <summary>Reads the match's ledger: up to sixteen players in id order, each with their largest damage shares.</summary>
		public void Fill(Match match, IdTable actors)
		{
			Clear();

			var ids = new List<int>();
			foreach (MatchPlayer player in match.Players)
			{
				// Ids outside 1..65535, players without a stats entry and repeated ids are
				// skipped; after sorting, only the sixteen lowest ids are kept.
				if (player.PlayerId <= 0 || player.PlayerId > MaxPlayerId) continue;
				if (match.Stats.Of(player.PlayerId) == null) continue;
				if (!ids.Contains(player.PlayerId)) ids.Add(player.PlayerId);
			}
			ids.Sort();
			if (ids.Count > MaxLines) ids.RemoveRange(MaxLines, ids.Count - MaxLines);

			var ranked = new List<StatShare>();
			foreach (int id in ids)
			{
				PlayerStats stats = match.Stats.Of(id);
				ranked.Clear();
				for (int line = 0; line <= 2; line++)
				{
					foreach (KeyValuePair<string, float> pair in stats.Breakdown((DamageLine)line))
					{
						// Shares that round to zero or below are dropped.
						int amount = Points(pair.Value);
						if (amount <= 0) continue;
						ranked.Add(new StatShare { Line = line, Source = SourceOf(pair.Key, actors), Amount = amount });
					}
				}
				// Largest amount first, with ties broken by damage line and then by source index,
				// so the order and the 48 kept shares do not depend on the order Breakdown yields
				// them.
				ranked.Sort((a, b) =>
					a.Amount != b.Amount ? b.Amount.CompareTo(a.Amount) :
					a.Line != b.Line ? a.Line.CompareTo(b.Line) :
					a.Source.CompareTo(b.Source));
				int kept = Math.Min(ranked.Count, MaxShares);

				Lines.Add(new StatLine
				{
					PlayerId = id,
					Kills = Count(stats.Kills),
					FriendlyKills = Count(stats.FriendlyKills),
					Deaths = Count(stats.Deaths),
					Damage = Points(stats.Damage),
					FriendlyFire = Points(stats.FriendlyFire),
					SelfDamage = Points(stats.SelfDamage),
					DamageTaken = Points(stats.DamageTaken),
					FirstShare = Shares.Count,
					ShareCount = kept,
				});
				// The line has just taken the current share count as its FirstShare, so appending
				// here keeps each line's shares contiguous.
				for (int i = 0; i < kept; i++) Shares.Add(ranked[i]);
			}
		}

		/// <summary>Rebuilds a stats ledger from the snapshot.</summary>
		public void ApplyTo(MatchStats stats, IdTable actors)
		{
			stats.Clear();
			foreach (StatLine line in Lines)
			{
				PlayerStats entry = stats.GetOrAdd(line.PlayerId);
				entry.Reset();
				for (int i = line.FirstShare; i < line.FirstShare + line.ShareCount; i++)
				{
					StatShare share = Shares[i];
					// Source 0 stands for no known actor and is restored as an empty id; any other
					// source is an actor index plus one.
					entry.Add((DamageLine)share.Line, share.Source == 0 ? "" : actors.IdAt(share.Source - 1), share.Amount);
				}
				entry.Kills = line.Kills;
				entry.FriendlyKills = line.FriendlyKills;
				entry.Deaths = line.Deaths;
				entry.Damage = line.Damage;
				entry.FriendlyFire = line.FriendlyFire;
				entry.SelfDamage = line.SelfDamage;
				entry.DamageTaken = line.DamageTaken;
			}
			stats.Touch();
		}

		private static int SourceOf(string actorId, IdTable actors)
		{
			// Null, empty or unknown actor ids map to 0; a known actor at index 3 maps to 4.
			int index = string.IsNullOrEmpty(actorId) ? -1 : actors.IndexOf(actorId);
			return index < 0 ? 0 : index + 1;
		}

		private static int Count(int value) { return Math.Max(0, Math.Min(value, MaxValue)); }

		private static int Points(float value)
		{
			// The negated test also sends NaN to 0; rounding uses Math.Round's default
			// half-to-even, so 2.5 becomes 2 and 3.5 becomes 4.
			if (!(value > 0f)) return 0;
			return value >= MaxValue ? MaxValue : (int)Math.Round(value);
		}

		public void Write(BitWriter w, IdTable actors)
		{
			int lines = Wire.ListCount(Lines, MaxLines);
			Wire.WriteRange(w, lines, 0, MaxLines);

			for (int i = 0; i < lines; i++)
			{
				StatLine line = Lines[i];
				// Ids must strictly increase, which also rules out two lines for one player; Read
				// checks the same order.
				if (i > 0 && line.PlayerId <= Lines[i - 1].PlayerId)
					throw new InvalidOperationException("scoreboard lines must be sorted by player id, one per player");
				if (line.PlayerId < 0 || line.PlayerId > MaxPlayerId)
					throw new InvalidOperationException("player id " + line.PlayerId + " does not fit the scoreboard");
				if (line.ShareCount < 0 || line.ShareCount > MaxShares ||
					line.FirstShare < 0 || line.FirstShare + line.ShareCount > Shares.Count)
					throw new InvalidOperationException("player " + line.PlayerId + "'s shares are outside the share list");
				// The id travels as a fixed 16-bit value, which is why it must lie in 0..65535.
				w.WriteUShort((ushort)line.PlayerId);
				WriteValue(w, line.Kills);
				WriteValue(w, line.FriendlyKills);
				WriteValue(w, line.Deaths);
				WriteValue(w, line.Damage);
				WriteValue(w, line.FriendlyFire);
				WriteValue(w, line.SelfDamage);
				WriteValue(w, line.DamageTaken);

				Wire.WriteRange(w, line.ShareCount, 0, MaxShares);
				for (int s = line.FirstShare; s < line.FirstShare + line.ShareCount; s++)
				{
					StatShare share = Shares[s];
					if (share.Line < 0 || share.Line > 2)
						throw new InvalidOperationException("damage line " + share.Line);
					Wire.WriteRange(w, share.Line, 0, 2);
					// Sources are indices in 0..actors.Count, one more than the table size because
					// 0 is kept for no known actor; Read uses the same bound.
					Wire.WriteIndex(w, share.Source, actors.Count + 1, "damage source");
					WriteValue(w, share.Amount);
				}
			}
		}

		public void Read(BitReader r, IdTable actors)
		{
			Clear();
			int lines = Wire.ReadRange(r, 0, MaxLines);
			for (int n = 0; n < lines; n++)
			{
				var line = new StatLine { PlayerId = r.ReadUShort() };
				if (n > 0 && line.PlayerId <= Lines[n - 1].PlayerId)
					throw new NetProtocolException("scoreboard lines out of player order");
				line.Kills = Wire.ReadVarInt(r, MaxValue);
				line.FriendlyKills = Wire.ReadVarInt(r, MaxValue);
				line.Deaths = Wire.ReadVarInt(r, MaxValue);
				line.Damage = Wire.ReadVarInt(r, MaxValue);
				line.FriendlyFire = Wire.ReadVarInt(r, MaxValue);
				line.SelfDamage = Wire.ReadVarInt(r, MaxValue);
				line.DamageTaken = Wire.ReadVarInt(r, MaxValue);

				// Read lays shares out contiguously in arrival order, so each line's FirstShare is
				// the share count before its own shares are added.
				line.FirstShare = Shares.Count;
				line.ShareCount = Wire.ReadRange(r, 0, MaxShares);
				for (int i = 0; i < line.ShareCount; i++)
					Shares.Add(new StatShare
					{
						Line = Wire.ReadRange(r, 0, 2),
						Source = Wire.ReadRange(r, 0, actors.Count),
						Amount = Wire.ReadVarInt(r, MaxValue),
					});
				Lines.Add(line);
			}
		}

		/// <summary>
		/// Values outside 0..100000000 stop the write with an exception instead of being clamped,
		/// matching the cap Read passes to ReadVarInt.
		/// </summary>
		private static void WriteValue(BitWriter w, int value)
		{
			if (value < 0 || value > MaxValue)
				throw new InvalidOperationException("scoreboard value " + value + " is outside 0.." + MaxValue);
			Wire.WriteVarInt(w, value);
		}
	}
}
