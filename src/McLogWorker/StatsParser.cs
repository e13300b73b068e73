/*
 * Turns a stream of game log lines into per-player statistics records. ProcessLine is called once
 * per line in order: a chat line with a "Statistiken von" header opens a block, later "Key: Value"
 * chat lines fill the nullable fields, and a dashed separator line closes the block and returns a
 * StatsPayload. Every other call returns null. Block state lives in instance fields, so lines from
 * several logs fed to one instance would mix their blocks. Numbers are read in German format, with
 * dot thousand separators and comma decimals.
 */
using System;
using System.Text.RegularExpressions;
using System.Globalization;

namespace McLogWorker
{
    public class StatsParser
    {
        // -------------------------
        // Regex Definitions
        // -------------------------

        // Matches: "Statistiken von TestUser (Monatliche Statistiken)"
        private static readonly Regex HeaderRx =
            new(@"Statistiken von\s+(?<player>[^\(]+)\s*\((?<period>[^\)]+)\)",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Matches: "[CHAT] <msg>"
        private static readonly Regex ChatLineRx =
            new(@"\[CHAT\]\s+(?<msg>.*)$",
                RegexOptions.Compiled);

        // -------------------------
        // State Fields
        // -------------------------
        private bool _inBlock = false;
        /// <summary>
        /// These stay null until their key appears, so a block missing some keys still yields a
        /// payload with nulls for those values.
        /// </summary>
        private string? _player;
        private string? _period;
        private int? _ranking;
        private int? _points;
        private int? _kills;
        private int? _deaths;
        private int? _gamesPlayed;
        private int? _gamesWon;
        private int? _bedsDestroyed;
        private double? _kd;
        private double? _winRate;

        // -------------------------
        // Main parser
        // -------------------------
        public StatsPayload? ProcessLine(string line, string logPath)
        {
            // Quick reject: wer nicht chat ist, interessiert uns hier nicht
            if (!line.Contains("[CHAT]"))
                return null;

            // The Contains check above is a cheap prefilter. The regex also needs whitespace after
            // the tag and takes the rest of the line as the message.
            var m = ChatLineRx.Match(line);
            if (!m.Success)
                return null;

            string msg = m.Groups["msg"].Value.Trim();

            // Start - Check contains (robust). A header inside an unfinished block starts a new one.
            if (msg.Contains("Statistiken von", StringComparison.OrdinalIgnoreCase))
            {
                // A header the regex cannot read, such as one without a parenthesised period,
                // discards any open block. Key lines are then ignored until the next valid header.
                var h = HeaderRx.Match(msg);
                if (!h.Success)
                {
                    Console.WriteLine($"[WARN] Header gesehen, aber Regex matcht nicht: '{msg}'");
                    ResetBlock();
                    return null;
                }

                // For "Statistiken von TestUser (Monatliche Statistiken)" this gives player
                // "TestUser" and period "Monatliche Statistiken", because the player group stops
                // before the first "(".
                _player = h.Groups["player"].Value.Trim();
                _period = h.Groups["period"].Value.Trim();
                _inBlock = true;

                _ranking = _points = _kills = _deaths = _gamesPlayed = _gamesWon = _bedsDestroyed = null;
                _kd = _winRate = null;

                Console.WriteLine($"[INFO] Block Start: {_player} ({_period})");
                return null;
            }

            // Outside a block every line is ignored, including separator lines.
            if (!_inBlock)
                return null;

            // End (Dezemberfix: msg kann "wei0; k" o.ä. enthalten -> contains statt Equals)
            if (msg.Contains("----------------------"))
            {
                // A header whose name is only whitespace trims to empty and leaves the block open,
                // so that block is dropped here instead of being emitted.
                if (string.IsNullOrWhiteSpace(_player))
                {
                    Console.WriteLine("[WARN] Block-Ende aber player null -> drop");
                    ResetBlock();
                    return null;
                }

                // The timestamp is the processing time, not a time read from the log line.
                var payload = new StatsPayload(
                    player: _player!,
                    period: _period ?? "",
                    ranking: _ranking,
                    points: _points,
                    kills: _kills,
                    deaths: _deaths,
                    kd: _kd,
                    gamesPlayed: _gamesPlayed,
                    gamesWon: _gamesWon,
                    winRate: _winRate,
                    bedsDestroyed: _bedsDestroyed,
                    seenUtc: DateTimeOffset.UtcNow,
                    sourceLogPath: logPath);

                // Reset happens before returning, so the next block starts from empty fields.
                ResetBlock();
                return payload;
            }

            // Inside block: "Key: Value"
            var parts = msg.Split(':', 2);
            // The split is at the first colon only, so values that contain colons stay whole.
            // Lines without a colon are skipped.
            if (parts.Length != 2)
                return null;

            string key = parts[0].Trim();
            string val = parts[1].Trim();

            ParseKeyValue(key, val);
            return null;
        }

        private void ParseKeyValue(string key, string val)
        {
            // Labels must match exactly, including case. Unknown keys are ignored. A failed parse
            // keeps the earlier value, and a repeated key overwrites it.
            switch (key)
            {
                case "Position im Ranking":
                    if (TryParseIntDE(val, out var r)) _ranking = r;
                    break;

                case "Punkte":
                    if (TryParseIntDE(val, out var p)) _points = p;
                    break;

                case "Kills":
                    if (TryParseIntDE(val, out var k)) _kills = k;
                    break;

                case "Deaths":
                    if (TryParseIntDE(val, out var d)) _deaths = d;
                    break;

                case "K/D":
                    if (TryParseDoubleDE(val, out var kd)) _kd = kd;
                    break;

                case "Gespielte Spiele":
                    if (TryParseIntDE(val, out var gp)) _gamesPlayed = gp;
                    break;

                case "Gewonnene Spiele":
                    if (TryParseIntDE(val, out var gw)) _gamesWon = gw;
                    break;

                case "Siegesquote":
                    // For example, "53,2%" becomes "53,2", then "53.2", then 53.2.
                    val = val.Replace("%", "").Trim();
                    if (TryParseDoubleDE(val, out var wr)) _winRate = wr;
                    break;

                case "Zerstörte Betten":
                    if (TryParseIntDE(val, out var b)) _bedsDestroyed = b;
                    break;
            }
        }

        private void ResetBlock()
        {
            _inBlock = false;
            _player = null;
            _period = null;
            _ranking = _points = _kills = _deaths = _gamesPlayed = _gamesWon = _bedsDestroyed = null;
            _kd = _winRate = null;
        }

        // -------------------------
        // DE Number Parser
        // -------------------------
        private static bool TryParseIntDE(string s, out int value)
        {
            // "13.110" => "13110"
            s = s.Replace(".", "").Trim();
            // Every dot is treated as a grouping mark, so "13.110" gives 13110 and "1.5" gives 15.
            // Values too large for int make this return false.
            return int.TryParse(s,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out value);
        }

        private static bool TryParseDoubleDE(string s, out double value)
        {
            // "10.30", "1.23" (falls je vorkommend)
            s = s.Trim().Replace(",", ".");
            // The comma becomes a decimal point, so "1,23" gives 1.23. A value that already uses a
            // dot parses unchanged.
            return double.TryParse(s,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value);
        }
    }
}
