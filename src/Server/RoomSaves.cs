using System;
using System.Collections.Generic;
using System.Linq;
using NoQuarter.Model;
using NoQuarter.Scripting;
using NoQuarter.Net;
using GameCommons.CustomContent;

namespace NoQuarter.Server
{
    // One room match's persistent saves: the runner answers GetPlayerSave from
    // what Seed handed it, and returns every write through the tick's output so
    // this can store it in the server's own save store.
    internal sealed class RoomSaves
    {
        private const int MaxLoggedRefusals = 5;
        private const int MaxLoggedSlotBytes = 40;
        private readonly RoomServices s;
        private readonly SaveStore store;
        private int refusals;
        /// <summary>
        /// Player id to save key, filled by Seed; a write from a player with no entry is refused.
        /// </summary>
        private readonly Dictionary<ushort, string> players = new Dictionary<ushort, string>();

        private RoomSaves(RoomServices services, SaveStore store, string space)
        {
            s = services;
            this.store = store;
            Space = space;
        }

        public string Space { get; }

        // The room's save space, or nothing: no store configured, or the content
        // keeps no saves. A dedicated room stores under the content's owner, or
        // the host's key when it has none; any other room uses the local space.
        public static RoomSaves For(RoomServices s, GameTypeContent content, RoomMember host)
        {
            var store = s.Config.Saves;
            var manifest = content?.Package?.Manifest;
            // No store, no manifest, or a content without saves means the room keeps no saves at
            // all.
            if (store == null || manifest == null || !manifest.Saves) return null;
            string space;
            if (s.Config.Kind == ServerKind.Dedicated)
            {
                var owner = OwnerOf(s.GameTypes?.Store, content.PackageHash)
                    ?? KeyOf(host);
                // In a dedicated room with no content owner and no host key, there is no space and
                // so no saves.
                space = owner != null ? SaveStore.ServerSpace(manifest.Id, owner) : null;
            }
            else space = SaveStore.LocalSpace(manifest.Id);
            return space != null ? new RoomSaves(s, store, space) : null;
        }

        // The lowercase owner name of an accepted content: "server" for a curated
        // one, the publisher's key for a published one, otherwise none.
        public static string OwnerOf(IGameTypeStore store, Hash32 hash)
        {
            if (store == null || store.Lookup(hash, out var stored) != StoredState.Accepted || stored == null) return null;
            if (stored.Curated) return "server";
            return stored.Published && !string.IsNullOrEmpty(stored.PublisherKey)
                ? stored.PublisherKey.ToLowerInvariant() : null;
        }

        private static string KeyOf(RoomMember member)
        {
            var key = member?.Session?.Key;
            // An all-zero key stands for no key at all.
            return key != null && !key.Value.IsZero ? key.ToString() : null;
        }

        // The player's (empty when new) slots, for the runner's GetPlayerSave; null
        // for a bot. Remembers the key, because the runner's writes come back with
        // only the player id. A listen room's own host saves as "local".
        public List<KeyValuePair<string, string>> Seed(RoomMember member)
        {
            if (member == null || member.IsBot) return null;
            var key = PlayerName(member);
            if (key == null) return null;
            // The key is stored before loading, so the runner's later writes can be matched to
            // this player.
            players[member.PlayerId] = key;
            return store.Load(Space, key).ToList();
        }

        private string PlayerName(RoomMember member)
        {
            var key = member.Session?.Key ?? default;
            if (key.IsZero) return null;     // a connection that sent no key: its saves keep nowhere
            // Only in a listen room is the host's key mapped to "local"; in a dedicated room the
            // host saves under their own key.
            if (s.Config.Kind != ServerKind.Dedicated && s.Config.ListenRoom != null
                && key == s.Config.ListenRoom.HostKey) return "local";
            return key.ToString();
        }

        public void Keep(IReadOnlyList<SaveWrite> writes)
        {
            if (writes == null) return;
            foreach (var write in writes)
            {
                string error;
                error = players.TryGetValue(write.PlayerId, out var player)
                    ? store.Write(Space, player, write.Slot, write.Json)
                    : "player " + write.PlayerId + " keeps no saves in this match";   // nobody to write them as
                if (error != null)
                {
                    s.Stats.SavesRefused++;
                    // Only the first few refusals are logged; the stats counter still counts all
                    // of them.
                    if (refusals++ < MaxLoggedRefusals)
                        s.Log.Warn("saves " + Space + ": " + "player " + write.PlayerId + " slot '"
                            + LogText.Clean(write.Slot, MaxLoggedSlotBytes) + "' not kept: " + error);
                }
            }
        }
    }
}
