/*
 * Serves a fixed, in-memory list of news messages over protocol 0x1f. The constructor copies the
 * configured messages (or Default), renumbering their ids from 1 and cutting each title and body
 * to MaxTextBytes UTF-8 bytes. Handle reads paging arguments, selects a slice with Range, and
 * writes either headers only or headers plus bodies. Every header is stamped with today's UTC date
 * and an expiry one year later. A request that ends early is logged and answered with null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using cyvovel.Quazal;

namespace cyvovel.Services
{
    public sealed class NewsService
    {
        public const int Protocol = 0x1f;
        public const string Publisher = "daldeLin";
        public const int MaxTextBytes = 65534;

        public sealed class Message
        {
            public uint Id;
            public string Title;
            public string Body;
        }

        public static readonly Message[] Default = new[] {
            new Message { Id = 1, Title = "CyvoNex", Body = "Enjoy playing Far Cry 3 on the LAN!\n\nhttps://cyvonex.example" }
        };

        private readonly List<Message> _messages;
        private readonly Func<DateTime> _now;

        public NewsService(Func<DateTime> now = null, IEnumerable<Message> messages = null)
        {
            _now = now ?? (() => DateTime.UtcNow);
            _messages = new List<Message>();
            // Configured Id values are ignored; three messages always become ids 1, 2 and 3 in
            // input order.
            foreach (var configuredMessage in messages ?? Default)
                _messages.Add(new Message { Id = (uint)(_messages.Count + 1), Title = Fit(configuredMessage.Title), Body = Fit(configuredMessage.Body) });
        }

        public byte[] Handle(PrudpConnection connection, RmcRequest request)
        {
            if (request.Protocol != Protocol) return null;
            try
            {
                var input = new QuazalReader(request.Parameters);
                var messages = Load();
                var response = new QuazalWriter();
                switch (request.Method)
                {
                    case 8: case 12:
                        // Method 12's search string is only logged; it does not filter the result.
                        var search = request.Method == 12 ? input.String() : null;
                        // Method 8 carries two leading values that are read and discarded before
                        // offset and size.
                        if (request.Method == 8) { input.U32(); input.U32(); }
                        // C# evaluates arguments left to right, so offset is read before size.
                        var selected = Range(messages, input.U32(), input.U32());
                        response.U32((uint)selected.Count);
                        foreach (var message in selected) WriteHeader(response, message);
                        Log.Info(connection + ": news headers" + (search != null ? " \"" + search + "\"" : "") + ": " + selected.Count + " of " + messages.Count);
                        break;
                    case 9:
                        var requested = new List<Message>();
                        // The requested count is not capped. Unknown ids are skipped silently, and
                        // reading past the end ends in the EndOfStreamException handler.
                        for (var count = input.U32(); count > 0; count--)
                        {
                            var id = input.U32();
                            var message = messages.Find(m => m.Id == id);
                            if (message != null) requested.Add(message);
                        }
                        WriteMessages(response, requested);
                        Log.Info(connection + ": news messages: " + requested.Count);
                        break;
                    case 10:
                        // Method 10 answers with the message count alone.
                        response.U32((uint)messages.Count);
                        break;
                    case 13:
                        // Method 13 reads and discards a leading string, then pages full messages
                        // like method 9.
                        input.String();
                        WriteMessages(response, Range(messages, input.U32(), input.U32()));
                        break;
                    default: return null;
                }
                return Rmc.Success(Protocol, request.CallId, request.Method, response.ToArray());
            }
            catch (EndOfStreamException)
            {
                Log.Warning(connection + ": news method " + request.Method + ": request too short");
                return null;
            }
        }

        /// <summary>
        /// Returns the live list, not a copy, so changes made through it change what Handle serves.
        /// </summary>
        public List<Message> Load() { return _messages; }

        /// <summary>
        /// Short text is returned unchanged. Otherwise it walks the text one character at a time,
        /// keeping surrogate pairs together, and adds up UTF-8 sizes until the next character would
        /// pass the limit. This way the cut never splits a character.
        /// </summary>
        public static string Fit(string text)
        {
            if (Encoding.UTF8.GetByteCount(text) <= MaxTextBytes) return text;
            int bytes = 0, index = 0;
            while (index < text.Length)
            {
                var length = char.IsHighSurrogate(text[index]) && index + 1 < text.Length ? 2 : 1;
                var encoded = Encoding.UTF8.GetByteCount(text.ToCharArray(index, length));
                if (bytes + encoded > MaxTextBytes) break;
                bytes += encoded; index += length;
            }
            Log.Warning("news: text longer than " + MaxTextBytes + " bytes cut to " + bytes);
            return text.Substring(0, index);
        }

        private static List<Message> Range(List<Message> messages, uint offset, uint size)
        {
            // An offset at or past the end yields an empty list.
            if (offset >= messages.Count) return new List<Message>();
            // A size of 0 means all remaining messages; with 5 messages and offset 2, sizes 0 and
            // 10 both return 3.
            var count = (int)Math.Min(size == 0 ? uint.MaxValue : size, (uint)messages.Count - offset);
            return messages.GetRange((int)offset, count);
        }

        private void WriteMessages(QuazalWriter writer, List<Message> messages)
        {
            // The count prefix is followed by each message's header and then its body.
            writer.U32((uint)messages.Count);
            foreach (var message in messages)
            {
                WriteHeader(writer, message);
                writer.String(message.Body);
            }
        }

        private void WriteHeader(QuazalWriter writer, Message message)
        {
            // Date drops the time of day, so the packed hour, minute and second fields are always
            // 0.
            var now = _now().Date;
            // After the id come three zero values, the publisher, then the date three times
            // (publish, publish, expiry one year on), the title and an empty string.
            writer.U32(message.Id).U32(0).U32(0).U32(0)
                .String(Publisher).U64(DateTimeValue(now)).U64(DateTimeValue(now)).U64(DateTimeValue(now.AddYears(1)))
                .String(message.Title).String("");
        }

        public static ulong DateTimeValue(DateTime time)
        {
            // Packs seconds into bits 0–5, minutes into 6–11, hour into 12–16, day into 17–21,
            // month into 22–25 and year from bit 26 up. For day 5 of month 3 at midnight, the low
            // fields are 5<<17 = 655360 plus 3<<22 = 12582912.
            return (uint)time.Second | (ulong)time.Minute << 6 | (ulong)time.Hour << 12 |
                (ulong)time.Day << 17 | (ulong)time.Month << 22 | (ulong)time.Year << 26;
        }
    }
}
