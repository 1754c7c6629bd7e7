/*
 * Checks the AliceLink wire format from both sides. Every message and list type is written with
 * LinkWriter, read back with LinkReader, compared through its Json.NET form and written again,
 * which must give the same bytes. A copy with its last bytes cut off must then fail to decode. A
 * table of hand-built byte streams (bad magic, oversized buffers, strings and counts over their
 * limits, invalid UTF-8) must each raise LinkFormatException and no other exception. Messages that
 * have an instance Write go through a delegate bound to that method, and lists pass their static
 * WriteList.
 */
using System;
using System.Collections.Generic;
using AliceLink;
using Newtonsoft.Json;
using Xunit;

namespace Wonderland.Tests
{
    public class AliceLinkWireTests
    {
        /// <summary>Encode, decode to the end into what was sent, encode again to the same bytes; a cut copy fails to decode.</summary>
        private static void RoundTrip<T>(T msg, Action<T, LinkWriter> write, Func<LinkReader, T> read)
        {
            byte[] bytes = Encode(msg, write);
            var r = new LinkReader(bytes);
            T back = read(r);
            // Remaining of 0 shows the reader took exactly what the writer produced, so a field
            // written but never read, or read past the end, fails here.
            Assert.Equal(0, r.Remaining);
            // Comparing the Json.NET text checks every public field and nested list without
            // depending on any Equals the message types define.
            Assert.Equal(JsonConvert.SerializeObject(msg), JsonConvert.SerializeObject(back));
            // Writing the decoded copy again must give identical bytes, so decoding may not drop
            // or normalise anything the encoder wrote.
            Assert.Equal(bytes, Encode(back, write));
            // The slice ends two bytes short of the full encoding; Math.Max keeps the length at
            // zero rather than negative when the encoding is a single byte.
            Assert.Throws<LinkFormatException>(() => read(new LinkReader(bytes, 0, Math.Max(0, bytes.Length - 2))));
        }

        /// <summary>For a message with its own Write.</summary>
        private static void RoundTrip<T>(T msg, Func<LinkReader, T> read) =>
            RoundTrip(msg, (Action<T, LinkWriter>)Delegate.CreateDelegate(typeof(Action<T, LinkWriter>), typeof(T).GetMethod("Write")), read);

        private static byte[] Encode<T>(T msg, Action<T, LinkWriter> write)
        {
            var w = new LinkWriter();
            write(msg, w);
            return w.ToArray();
        }

        /// <summary>
        /// Treats the writer lambda itself as the message, so the malformed cases can write raw
        /// fields in any order without building a real message.
        /// </summary>
        private static LinkReader Bytes(Action<LinkWriter> write) => new LinkReader(Encode(write, (f, w) => f(w)));

        [Fact]
        public void EveryMessageRoundTrips()
        {
            // Edge values (a negative user id beyond the int range, an id near the top of uint, a
            // non-ASCII filter string, 65535 and 0x80000001 below) make sign, width or
            // text-encoding mistakes show up as a byte or JSON mismatch.
            var chest = new ZdoRef(-5_000_000_000L, 0xFFFFFFF0u);
            var prefs = new ContainerPrefsMsg { VacuumOn = false, Mode = VacuumMode.Filter, Radius = 7.5f, Filter = { "$item_wood", "ä" } };
            var bag = new ParamBag().SetF32(ParamKey.OpenRange, 8.5f).SetU16(ParamKey.AreaMaxRows, 300)
                .SetSpecs(new[] { new ContainerSpec("piece_chest", 6, 8), new ContainerSpec("Karve", 2, 4) });
            RoundTrip(new AdvertiseMsg { ProtoMin = 1, ProtoMax = 2, ServerVersion = "1.12.4", Nonce = 0xDEADBEEF }, AdvertiseMsg.Read);
            RoundTrip(new HelloMsg { ProtoMin = 2, ProtoMax = 3, ClientVersion = "a1", Features = Feature.VacuumCoop | Feature.BuildFromChests, Nonce = 9 }, HelloMsg.Read);
            RoundTrip(new WelcomeMsg { Proto = 1, Features = Feature.ContainerRows, Params = bag }, WelcomeMsg.Read);
            RoundTrip(new List<StationStatus> { new StationStatus { Id = chest, Kind = StationKind.Other, Flags = StationFlags.FuelOn, Reason = StationReason.WaitingFuel, NoteAgeSeconds = 12, Prefab = "smelter", X = 1, Y = 2, Z = 3 } },
                (m, w) => StationStatus.WriteList(w, m), StationStatus.ReadList);
            RoundTrip(new QueryStationsReq { Mode = QueryStationsReq.ModeIds, Radius = 4f, Ids = { chest, new ZdoRef(3, 4) } }, QueryStationsReq.Read);
            RoundTrip(new SetStationPrefsReq { Id = chest, Mask = StationFlags.All, Values = StationFlags.OreOn, Toggle = true }, SetStationPrefsReq.Read);
            RoundTrip(new SetStationsInAreaReq { Action = AreaAction.KilnsOn, Radius = 20f }, SetStationsInAreaReq.Read);
            RoundTrip(new OpenContainerReq { Id = chest }, OpenContainerReq.Read);
            RoundTrip(new CraftReserveReq { Station = chest, Needs = { new CraftNeed { Item = "$item_wood", Amount = 10 } }, Purpose = CraftPurpose.Build }, CraftReserveReq.Read);
            RoundTrip(new CraftReserveReply { Id = 77, ExpiresSeconds = 20, Taken = { new CraftNeed { Item = "$item_coal", Amount = 65535 } } }, CraftReserveReply.Read);
            RoundTrip(new CraftTicketReq { Id = 0x80000001u }, CraftTicketReq.Read);
            RoundTrip(new List<ReleaseOfferEntry> { new ReleaseOfferEntry { OfferId = 5, Id = chest } }, (m, w) => ReleaseOfferEntry.WriteList(w, m), ReleaseOfferEntry.ReadList);
            RoundTrip(new List<ReleaseAnswerEntry> { new ReleaseAnswerEntry { OfferId = 5, Id = chest, Released = true, OwnerRevision = 3, DataRevision = 9, Reason = ReleaseReason.NotOwner } }, (m, w) => ReleaseAnswerEntry.WriteList(w, m), ReleaseAnswerEntry.ReadList);
            RoundTrip(new VacuumNudgeReq { Ids = { chest } }, VacuumNudgeReq.Read);
            RoundTrip(new VacuumNudgeReply { Accepted = 4 }, VacuumNudgeReply.Read);
            RoundTrip(new QueryContainerPrefsReq { Id = chest }, QueryContainerPrefsReq.Read);
            RoundTrip(new ContainerPrefsView { CanEdit = true, Prefs = prefs }, ContainerPrefsView.Read);
            RoundTrip(new SetContainerPrefsReq { Id = chest, Mask = PrefsField.Mode | PrefsField.Filter, Prefs = prefs }, SetContainerPrefsReq.Read);
            RoundTrip(new ContainerPrefsChangedMsg { Id = chest, Prefs = prefs }, ContainerPrefsChangedMsg.Read);
            RoundTrip(new ReportStatsReq { Deltas = { new ReportedStatDelta { Stat = ReportedStat.BossKills, Delta = 2 } }, TopSkill = "Woodcutting", TopSkillLevel = 50, SkillLevelsSum = 400 }, ReportStatsReq.Read);
            RoundTrip(new List<VacuumMovedEntry> { new VacuumMovedEntry { Item = "$item_wood", Amount = 50, ChestPrefab = -12345, DistanceMetres = 7 } }, (m, w) => VacuumMovedEntry.WriteList(w, m), VacuumMovedEntry.ReadList);
        }

        /// <summary>
        /// Each row pairs a label, used only in the failure message, with an action that must throw
        /// LinkFormatException. Some rows throw while the reader is being constructed and others
        /// while a message is read from bytes built with Bytes.
        /// </summary>
        public static TheoryData<string, Action> Malformed => new TheoryData<string, Action>
        {
            { "wrong magic", () => LinkEnvelope.Open(new byte[] { 0x42, 1, 0 }, out _) },
            { "over 64 KiB", () => new LinkReader(new byte[65537]) },
            { "slice past the buffer", () => new LinkReader(new byte[4], 2, 4) },
            { "string over its limit", () => AdvertiseMsg.Read(Bytes(w => w.U16(1).U16(1).Str(new string('v', 65), 100).U32(1))) },
            { "string not UTF-8", () => HelloMsg.Read(Bytes(w => w.U16(1).U16(1).U16(2).U8(0xC3).U8(0x28).U32(0).U32(0))) },
            { "craft lines over 32", () => CraftNeed.ReadList(Bytes(w => w.U16(33))) },
            { "report over 8 stats", () => ReportStatsReq.Read(Bytes(w => w.U8(9))) },
            { "param bag over 255", () => ParamBag.Read(Bytes(w => w.U16(256))) },
            { "param blob over 32 KiB", () => ParamBag.Read(Bytes(w => w.U16(1).U8(1).U32(uint.MaxValue))) },
        };

        [Theory]
        [MemberData(nameof(Malformed))]
        public void MalformedInputRaisesLinkFormatException(string what, Action decode)
        {
            // Record.Exception returns null when nothing is thrown, which the assertion reports as
            // "nothing". Any other exception type fails the test and shows its type name.
            Exception thrown = Record.Exception(decode);
            Assert.True(thrown is LinkFormatException, what + " raised " + (thrown?.GetType().Name ?? "nothing"));
        }
    }
}
