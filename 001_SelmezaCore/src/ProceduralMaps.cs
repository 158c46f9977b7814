/*
 * Builds a playable hex map from a seed string. Terrain first scores each interior cell against
 * one of six randomly chosen land shapes and keeps the highest-scoring cells as neutral land. The
 * main Generate then keeps the largest land region, grows it to fit the town count and cuts wavy
 * water walls. It then places and deals faction starts, forest, optional rival-facing claims and
 * optional objects. One generator seeded from the seed and the map parameters drives terrain,
 * towns, forest and seating; claims, harvesters, storms and cargo each draw from their own
 * seed-only generator, so switching one of them off never changes the terrain, towns or forest.
 */
namespace Selmeza.Core;

/// <summary>Seeded hex maps with shaped landmasses, faction starts, scattered claims and map objects.</summary>
public static class ProceduralMaps
{
    /// <summary>
    /// Named size presets. The options overload falls back to 27×19 for a null or unknown name, and
    /// the dimensions are adjusted again inside the main Generate.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (int Width, int Height)> Sizes = new Dictionary<string, (int, int)>
    {
        ["small"] = (21, 15), ["medium"] = (27, 19), ["large"] = (35, 25)
    };

    public static GeneratedMap Generate(GameOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // A null Size becomes the empty string so the lookup cannot fail, and any unmatched key
        // falls back to the medium dimensions.
        var size = Sizes.GetValueOrDefault(options.Size ?? "", (Width: 27, Height: 19));
        return Generate(options.Seed, size.Width, size.Height, options.PlayerCount, options.ForestPercent, options.TownsPerFaction, options.ScatteredClaims, options.IonStorms, options.StellarHarvesters, options.Cargo);
    }

    /// <summary>
    /// Rounds halves upward rather than to even, so 2.5 gives 3 and -2.5 gives -2.
    /// </summary>
    private static int Round(double n) => (int)Math.Floor(n + .5);
    private static double Hypot(double x, double y) => Math.Sqrt(x * x + y * y);
    /// <summary>
    /// Neighbours are taken from GameEngine.Directions. Off-grid results are possible, and callers
    /// read them through At, which reports them as 'W'.
    /// </summary>
    private static IEnumerable<(int X, int Y)> Neighbors((int X, int Y) cell) => GameEngine.Directions.Select(d => (cell.X + d.Item1, cell.Y + d.Item2));
    /// <summary>
    /// Hex distance in axial coordinates, with x+y as the third axis. For example, (0,0) to (2,-1)
    /// gives (2+1+1)/2 = 2.
    /// </summary>
    private static int Distance((int X, int Y) a, (int X, int Y) b) => (Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y) + Math.Abs(a.X + a.Y - b.X - b.Y)) / 2;

    /// <summary>
    /// Returns a grid where the outer ring is always 'W', because only interior cells are scored.
    /// Roughly 42–56% of the interior becomes 'N', unless the threshold clamp moves that share.
    /// </summary>
    private static (char[][] Grid, string Shape) Terrain(int columns, int rows, SeededRandom rng)
    {
        string shape = new[] { "continent", "crescent", "ring", "twin", "chain", "branches" }[(int)(rng.Next() * 6)];
        double rotationAngle = rng.Next() * Math.PI * 2, rotationX = Math.Cos(rotationAngle), rotationY = Math.Sin(rotationAngle);
        // Spread and heightScale normalise the board so the shape formulas work in about -1..1
        // units. The √3/2 factor matches the vertical squash applied to row offsets.
        double spread = columns * (.36 + rng.Next() * .08), heightScale = rows * (.4 + rng.Next() * .06) * Math.Sqrt(3) / 2;
        double[] phases = Enumerable.Range(0, 3).Select(_ => rng.Next() * Math.PI * 2).ToArray();
        int arms = 3 + (int)(rng.Next() * 3);
        double bend = (rng.Next() - .5) * .6;
        // Four chain nodes sit evenly from x = -0.78 to 0.78 with a sine wobble. Only the "chain"
        // shape reads them, but their radii still consume draws on every map.
        var nodes = Enumerable.Range(0, 4).Select(i => (x: -.78 + i * .52, y: Math.Sin(i * 1.8 + phases[0]) * .3, r: .34 + rng.Next() * .12)).ToArray();
        char[][] grid = Enumerable.Range(0, rows).Select(_ => Enumerable.Repeat('W', columns).ToArray()).ToArray();
        double frequency = 7 + rng.Next() * 6, detailFrequency = 17 + rng.Next() * 10;
        var scores = new List<(int Row, int Column, double Score)>();
        for (int row = 1; row < rows - 1; row++) for (int column = 1; column < columns - 1; column++)
        {
            // Converts axial (column,row) to centred Cartesian by shifting x by half the row
            // offset and scaling y by √3/2, so the distances below are geometric.
            double y = row - (rows - 1) / 2.0, rawX = column - (columns - 1) / 2.0 + y / 2, rawY = y * Math.Sqrt(3) / 2;
            double x = rawX / spread, normalizedY = rawY / heightScale, rotatedX = x * rotationX + normalizedY * rotationY, rotatedY = -x * rotationY + normalizedY * rotationX;
            // Two layers of sine noise, with amplitude about 0.06 and 0.035, roughen the coastline
            // on top of the shape score.
            double coast = Math.Sin(rotatedX * frequency + phases[1]) * Math.Sin(rotatedY * frequency * .8 + phases[2]) * .06 + Math.Sin(rotatedX * detailFrequency + phases[2]) * Math.Sin(rotatedY * detailFrequency * 1.2 + phases[0]) * .035;
            // Positive scores lie inside the shape. Crescent and ring cut an offset disc out of a
            // unit disc, and twin joins two discs with a bar. Chain joins four nodes with
            // segments, branches adds 3–5 arms to a hub, and the default continent is a disc with
            // a three-lobed bump.
            double score = shape switch
            {
                "crescent" => Math.Min(1 - Hypot(rotatedX, rotatedY), Hypot(rotatedX - .48, rotatedY - bend) - .77),
                "ring" => Math.Min(1 - Hypot(rotatedX, rotatedY), Hypot(rotatedX + bend, rotatedY - bend / 2) - .45),
                "twin" => Math.Max(Math.Max(.57 - Hypot(rotatedX + .55, rotatedY + bend), .57 - Hypot(rotatedX - .55, rotatedY - bend)), .17 - DistanceToSegment(rotatedX, rotatedY, -.55, -bend, .55, bend)),
                "chain" => Math.Max(nodes.Max(n => n.r - Hypot(rotatedX - n.x, rotatedY - n.y)), Enumerable.Range(1, 3).Max(i => .15 - DistanceToSegment(rotatedX, rotatedY, nodes[i - 1].x, nodes[i - 1].y, nodes[i].x, nodes[i].y))),
                "branches" => Math.Max(.4 - Hypot(rotatedX, rotatedY), Enumerable.Range(0, arms).Max(i => { double a = i * Math.PI * 2 / arms + Math.Sin(i + phases[1]) * .25; return .23 - DistanceToSegment(rotatedX, rotatedY, 0, 0, Math.Cos(a) * .82, Math.Sin(a) * .82); })),
                _ => .92 - Hypot(rotatedX, rotatedY) + .13 * Math.Sin(Math.Atan2(rotatedY, rotatedX) * 3 + phases[0])
            };
            scores.Add((row, column, score + coast));
        }
        // Picks the rank whose score becomes the cut. With 345 interior cells and a 0.5 draw,
        // wanted is 172, so the 173rd-highest score is the threshold.
        int wanted = (int)(scores.Count * (.42 + rng.Next() * .14));
        // Index wanted always exists because the factor stays below 0.56. The clamp keeps extreme
        // shapes from becoming almost all land or all water.
        var threshold = Math.Clamp(scores.Select(c => c.Score).OrderDescending().ElementAt(wanted), -.16, .04);
        // The comparison is strict, so cells tied with the threshold stay water.
        foreach (var cell in scores) if (cell.Score > threshold) grid[cell.Row][cell.Column] = 'N';
        return (grid, shape);
    }

    /// <summary>
    /// The parameters are normalised first. Then come terrain, the largest land region, growth,
    /// water walls, towns, forest, seating, claims and objects, in that order. Each step reads the
    /// grid as the previous step left it.
    /// </summary>
    public static GeneratedMap Generate(string seed = "uncharted", int width = 25, int height = 17, int playerCount = 4, int forestPercent = 10, int townsPerFaction = 1, bool scatteredClaims = true, bool ionStorms = true, bool stellarHarvesters = true, bool cargo = true)
    {
        // Zero means default here: four players and one town per faction. Other values are clamped
        // into range.
        int players = Math.Clamp(playerCount == 0 ? 4 : playerCount, 2, GameEngine.MaxPlayers);
        int perFaction = Math.Clamp(townsPerFaction == 0 ? 1 : townsPerFaction, 1, 3);
        var scatter = new SeededRandom($"scattering:{seed}");
        int townCount = players * perFaction;
        // Grow the landmass with the number of towns, capped at about 2600 cells.
        int inputColumns = Math.Clamp(width | 1, 17, 39);
        int inputRows = Math.Clamp(height | 1, 13, 31);
        // Scale grows with the square root of towns per six, capped so columns × rows stays near
        // 2600. For example, 12 towns give √2 ≈ 1.414, turning 25×17 into 37×25 after the odd
        // adjustment.
        double scale = Math.Min(Math.Sqrt(Math.Max(1d, townCount / 6d)), Math.Sqrt(2600d / (inputColumns * inputRows)));
        int columns = (int)Math.Ceiling(inputColumns * scale) | 1, rows = (int)Math.Ceiling(inputRows * scale) | 1;
        double forest = Math.Clamp(forestPercent, 0, 24) / 100d;
        // Columns, rows, players, forest and towns per faction are all folded into this seed.
        // Changing any of them reshapes the whole map, not just the affected feature.
        var rng = new SeededRandom($"procedural:v3:{seed}:{columns}:{rows}:{players}:{forest.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}:{perFaction}");
        var (grid, shape) = Terrain(columns, rows, rng);
        int centerX = (columns - 1) / 2, centerY = (rows - 1) / 2;
        int passableCount = 0;

        // Anything off the grid reads as 'W', so neighbour scans at the border never index out of
        // range.
        char At((int X, int Y) c) => c.X < 0 || c.X >= columns || c.Y < 0 || c.Y >= rows ? 'W' : grid[c.Y][c.X];
        // Iterative depth-first flood fill. The start cell is always included, whatever the
        // predicate says. By default, every cell except 'F' and 'W' is passable, owner and town
        // marks included.
        List<(int X, int Y)> Component((int X, int Y) start, Func<char, bool>? passable = null)
        {
            passable ??= c => c is not 'F' and not 'W';
            var seen = new HashSet<(int X, int Y)> { start }; var result = new List<(int X, int Y)> { start }; var stack = new Stack<(int X, int Y)>(); stack.Push(start);
            while (stack.TryPop(out var cell)) foreach (var n in Neighbors(cell)) if (passable(At(n)) && seen.Add(n)) { result.Add(n); stack.Push(n); }
            return result;
        }
        // Converts an 'N' cell only if the rest of the passable land stays one connected region.
        // It tries the change, flood-fills from one open neighbour and expects exactly
        // passableCount − 1 cells. Otherwise it restores 'N' and returns false, including when the
        // cell has no open neighbours.
        bool Set((int X, int Y) c, char terrain)
        {
            if (At(c) != 'N') return false;
            grid[c.Y][c.X] = terrain;
            var openNeighbors = Neighbors(c).Where(n => At(n) is not 'F' and not 'W').ToList();
            if (openNeighbors.Count > 0 && Component(openNeighbors[0]).Count == passableCount - 1) { passableCount--; return true; }
            grid[c.Y][c.X] = 'N'; return false;
        }
        // Breadth-first distances from every start over passable cells. Cells at distance limit
        // are recorded but not expanded, so BoardFlow(c,4).Count counts passable cells within four
        // steps of c, c included.
        Dictionary<(int X, int Y), int> BoardFlow(IEnumerable<(int X, int Y)> starts, int limit = int.MaxValue)
        {
            var queue = starts.ToList(); var result = queue.ToDictionary(c => c, _ => 0);
            for (int index = 0; index < queue.Count; index++) { var cell = queue[index]; int distance = result[cell]; if (distance >= limit) continue; foreach (var n in Neighbors(cell)) if (At(n) is not 'F' and not 'W' && result.TryAdd(n, distance + 1)) queue.Add(n); }
            return result;
        }

        var passable = new List<(int X, int Y)>();
        for (int row = 0; row < rows; row++) for (int column = 0; column < columns; column++) if (grid[row][column] == 'N') passable.Add((column, row));
        var main = new List<(int X, int Y)>();
        var seenMain = new HashSet<(int X, int Y)>();
        // Keeps the largest 'N' region. A later region of equal size does not replace the first
        // one found.
        foreach (var start in passable) if (!seenMain.Contains(start)) { var found = Component(start, c => c == 'N'); seenMain.UnionWith(found); if (found.Count > main.Count) main = found; }
        var mainSet = main.ToHashSet();
        // Land outside the main region is turned to water, so every later step works on one
        // connected landmass.
        foreach (var cell in passable) if (!mainSet.Contains(cell)) grid[cell.Y][cell.X] = 'W';

        // Aims for 22 land cells per town, never more than the interior area. Four towns therefore
        // need 88 cells.
        int target = Math.Min((columns - 2) * (rows - 2), townCount * 22);
        while (main.Count < target)
        {
            var candidates = new List<(int X, int Y)>(); var candidateSet = new HashSet<(int X, int Y)>();
            foreach (var cell in main) foreach (var n in Neighbors(cell)) if (n.X > 0 && n.X < columns - 1 && n.Y > 0 && n.Y < rows - 1 && At(n) == 'W' && candidateSet.Add(n)) candidates.Add(n);
            if (candidates.Count == 0) break;
            // Each pass adds water cells bordering the land in random order. The border ring is
            // excluded, so growth stops when no interior water touches the land.
            foreach (var cell in rng.Shuffle(candidates)) { grid[cell.Y][cell.X] = 'N'; main.Add(cell); if (main.Count >= target) break; }
        }
        // All land is 'N' and connected at this point, which is exactly what Set's connectivity
        // check assumes from here on.
        passableCount = main.Count;

        // Continents get 0–2 water walls. Other shapes get one with 25% probability.
        int blockers = shape == "continent" ? (int)(rng.Next() * 3) : rng.Next() < .25 ? 1 : 0;
        for (int blocker = 0; blocker < blockers; blocker++)
        {
            bool vertical = rng.Next() < .5;
            int along = vertical ? columns : rows, across = vertical ? rows : columns;
            // Travel is the wall's mean position across the board. Amplitude and waves set its
            // sine meander, and postLength with postPhase spaces the gaps.
            double travel = across * (.38 + rng.Next() * .24), amplitude = across * (.08 + rng.Next() * .09), phase = rng.Next() * Math.PI * 2, waves = 1 + rng.Next();
            int postLength = 5 + (int)(rng.Next() * 4), postPhase = (int)(rng.Next() * postLength);
            int previous = Round(travel + Math.Sin(phase) * amplitude);
            for (int next = 1; next < along - 1; next++)
            {
                // The wall advances one line at a time. When center differs from previous, the
                // inner loop fills every cell between them so the wall has no diagonal holes.
                int center = Math.Clamp(Round(travel + Math.Sin(phase + next / (double)along * Math.PI * 2 * waves) * amplitude), 1, across - 2), direction = Math.Sign(center - previous);
                for (int current = previous; ; current += direction)
                {
                    // Every postLength-th line is skipped entirely, leaving a pass. Set also
                    // refuses cells that would split the land, so walls never disconnect the map.
                    if ((next + postPhase) % postLength != 0) Set(vertical ? (next, current) : (current, next), 'W');
                    if (current == center) break;
                }
                previous = center;
            }
        }

        // A town site needs at least three neutral neighbours, which leaves room for the start
        // cells added later.
        bool IsTownSite((int X, int Y) c) => Neighbors(c).Count(n => At(n) == 'N') >= 3;
        var siteBoard = main.Where(c => At(c) == 'N').ToList(); var townSites = siteBoard.Where(IsTownSite).ToList();
        var expansion = townSites.ToDictionary(c => c, c => BoardFlow(new[] { c }, 4).Count);
        string[] placements = ["frontiers", "heartlands", "crossroads"];
        string placement = placements[(int)(rng.Next() * placements.Length)];
        int spacing = 5 + (int)(rng.Next() * 5);
        // The radius is the elliptical distance from the map centre in hex-corrected units.
        // Frontiers rewards edge sites at 2 per unit, heartlands rewards central sites at −3 per
        // unit, and crossroads ignores position.
        double PlacementScore((int X, int Y) cell) { int dy = cell.Y - centerY; double radius = Hypot((cell.X - centerX + dy / 2.0) / (columns * .4), dy / (rows * .4)); return placement == "frontiers" ? radius * 2 : placement == "heartlands" ? -radius * 3 : 0; }
        List<(int X, int Y)> BoardTowns(int attempt)
        {
            var chosen = new List<(int X, int Y)>();
            // Towns must be at least four steps apart. With one town per faction, attempts from 12
            // onward relax this to three.
            int separation = perFaction > 1 || attempt < 12 ? 4 : 3;
            var distances = townSites.ToDictionary(c => c, _ => double.PositiveInfinity);
            while (chosen.Count < townCount)
            {
                (int X, int Y)? best = null; double bestScore = double.NegativeInfinity;
                foreach (var candidate in townSites)
                {
                    if (distances[candidate] < separation) continue;
                    // The first town ignores distance. Later picks value distance to the nearest
                    // chosen town, capped at spacing. Expansion adds 0.04 per reachable cell, and
                    // jitter of up to 4 adds variety.
                    double distanceScore = chosen.Count > 0 ? Math.Min(distances[candidate], spacing) : 0d, placementScore = PlacementScore(candidate), expansionScore = expansion[candidate] * .04, score = distanceScore + placementScore + expansionScore + rng.Next() * 4;
                    if (score > bestScore) { best = candidate; bestScore = score; }
                }
                if (best is null) break;
                chosen.Add(best.Value);
                // Distances hold each site's gap to its closest chosen town, and only the new town
                // can lower them.
                foreach (var candidate in townSites) distances[candidate] = Math.Min(distances[candidate], Distance(candidate, best.Value));
            }
            return chosen;
        }
        // Runs 24 greedy attempts and keeps the most balanced complete one.
        var townList = new List<(int X, int Y)>(); double bestSpread = double.NegativeInfinity;
        for (int attempt = 0; attempt < 24; attempt++)
        {
            var chosen = BoardTowns(attempt); if (chosen.Count != townCount) continue;
            // Spread rewards a high minimum room and punishes uneven room. For rooms 40, 44 and 50
            // it is 40 − 10 + 4.47 = 34.47.
            var expansions = chosen.Select(c => expansion[c]).ToList(); double spread = expansions.Min() - (expansions.Max() - expansions.Min()) + expansions.Average() * .1;
            if (spread > bestSpread) { townList = chosen; bestSpread = spread; }
        }
        // Require is given whether a complete town set was found, together with the message key.
        GameEngine.Require(townList.Count == townCount, "presentation.procedural.no_room");
        townList = rng.Shuffle(townList); var starts = new List<Start>();
        for (int order = 0; order < townList.Count; order++)
        {
            var start = new List<(int X, int Y)> { townList[order] };
            // Each start gets its town plus up to three random neutral neighbours. The provisional
            // owner mark takes these cells out of 'N' so forest and claims skip them, while they
            // stay passable for Set.
            start.AddRange(rng.Shuffle(Neighbors(townList[order]).Where(n => At(n) == 'N')).Take(3));
            foreach (var cell in start) grid[cell.Y][cell.X] = GameEngine.OwnerSymbols[order % players];
            starts.Add(new Start { Town = townList[order], Cells = start });
        }

        // Forest only goes on neutral cells more than two steps from every town, tried in random
        // order.
        var forestCandidates = siteBoard.Where(c => At(c) == 'N' && townList.All(t => Distance(c, t) > 2)).Select(c => (Cell: c, Score: rng.Next())).OrderBy(x => x.Score).ToList();
        int forestWanted = Round(forestCandidates.Count * forest); int forested = 0;
        foreach (var cell in forestCandidates)
        { if (forested >= forestWanted) break; if (Set(cell.Cell, 'F')) forested++; }

        // Hand out starts in snake order, from the roomiest start down, over a shuffled seating.
        var seating = rng.Shuffle(Enumerable.Range(0, players));
        // Room is recounted after forest, since new 'F' cells can cut reach.
        foreach (var start in starts) start.Expansion = BoardFlow(new[] { start.Town }, 4).Count;
        starts = starts.OrderByDescending(s => s.Expansion).ToList();
        var factionTowns = Enumerable.Range(0, players).Select(_ => new List<(int X, int Y)>()).ToArray();
        for (int index = 0; index < starts.Count; index++)
        {
            int lap = index / players;
            // Slots run forward on even laps and backward on odd laps. With 3 players and 6 starts
            // the slots are 0,1,2,2,1,0, so whoever gets the roomiest start also gets the poorest
            // one next lap.
            int slot = lap % 2 != 0 ? players - 1 - index % players : index % players;
            int owner = seating[slot];
            var start = starts[index];
            factionTowns[owner].Add(start.Town);
            foreach (var cell in start.Cells) grid[cell.Y][cell.X] = GameEngine.OwnerSymbols[owner];
            // The town cell is drawn last, so it overrides the owner mark laid by the loop above.
            grid[start.Town.Y][start.Town.X] = GameEngine.TownSymbols[owner];
        }

        int claimedRounds = 0;
        if (scatteredClaims)
        {
            // Each faction's distance map from all its towns. Claims use it to measure closeness
            // to a rival's territory.
            var townFlows = factionTowns.Select(t => BoardFlow(t)).ToArray();
            var claimCandidates = siteBoard.Where(c => At(c) == 'N').ToList();
            double share = .45 + scatter.Next() * .2;
            // Rounds give every faction one claim each. Together they target 45–65% of the
            // remaining neutral cells.
            int rounds = (int)(claimCandidates.Count * share / players);
            int anchorEvery = 3 + (int)(scatter.Next() * 4);
            // Lists each faction's claimable cells, skipping cells next to its own starting land.
            // Each claim gets a fixed jitter and cached neighbours. Claims are only written to the
            // grid after all rounds, so this filter sees start territory only.
            List<Claim> Scattered(int owner) => claimCandidates.Select(c => (Cell: c, Neighbors: Neighbors(c).ToList(), Jitter: scatter.Next() * 4)).Where(x => !x.Neighbors.Any(n => At(n) == GameEngine.OwnerSymbols[owner] || At(n) == GameEngine.TownSymbols[owner])).Select(x => new Claim(x.Cell, x.Jitter, x.Neighbors)).ToList();
            var available = Enumerable.Range(0, players).Select(Scattered).ToArray();
            var allocation = new Dictionary<(int X, int Y), int>();
            var claimed = Enumerable.Range(0, players).Select(_ => new List<(int X, int Y)>()).ToArray();
            var anchors = new (int X, int Y)?[players];
            // The rival offset lies in 1..players−1 after the modulo below, so a faction is never
            // its own rival.
            int rivalOffset = 1 + (int)(scatter.Next() * (players - 1));
            for (int round = 0; round < rounds; round++)
            {
                var picks = new List<(int Owner, Claim Claim)>();
                IEnumerable<int> turnOrder = round % 2 == 0 ? seating : seating.AsEnumerable().Reverse();
                foreach (int owner in turnOrder)
                {
                    int rotation = Math.Max(0, round - perFaction) / anchorEvery;
                    // Rival is a fixed seat offset around the seating. Rotation shifts it by one
                    // seat each anchorEvery rounds once the first perFaction rounds are done. With
                    // 4 players, offset 2 and rotation 0, seat s faces seat s+2.
                    int rival = seating[(seating.IndexOf(owner) + 1 + (rivalOffset - 1 + rotation) % (players - 1)) % players];
                    (int X, int Y)? rivalTown = round >= perFaction ? null : factionTowns[rival][round];
                    // The first perFaction rounds aim at the rival's towns in order. After that,
                    // every anchorEvery-th round starts a new anchor and the rounds in between
                    // extend from it.
                    bool extending = round >= perFaction && (round - perFaction) % anchorEvery != 0;
                    Claim? best = null; double bestScore = double.NegativeInfinity;
                    foreach (var claim in available[owner])
                    {
                        if (allocation.ContainsKey(claim.Cell)) continue;
                        int own = claim.Neighbors.Count(n => allocation.TryGetValue(n, out int holder) && holder == owner);
                        bool contested = claim.Neighbors.Any(n => allocation.TryGetValue(n, out int holder) && holder != owner);
                        int anchorDistance = extending && anchors[owner] is { } anchor ? Distance(claim.Cell, anchor) : 0;
                        // Cells close to the rival's land score higher, by 0.7 per step, and cells
                        // the rival cannot reach sink by 7000. Aiming rounds pull hard, 12 per
                        // step, toward the rival town. Extending rounds reward touching up to two
                        // own claims and stay near the anchor. Other rounds avoid touching own
                        // claims, and contact with another faction's claim adds 2.
                        double score = claim.Jitter - townFlows[rival].GetValueOrDefault(claim.Cell, 10000) * .7 - anchorDistance * 2
                            + (rivalTown is { } town ? -Distance(claim.Cell, town) * 12 : 0)
                            + (extending ? Math.Min(own, 2) * 5 : own > 0 ? -7 : 2) + (contested ? 2 : 0);
                        if (score > bestScore) { best = claim; bestScore = score; }
                    }
                    if (best is null) break;
                    allocation[best.Cell] = owner;
                    picks.Add((owner, best));
                }
                // A round counts only if every faction picked. Otherwise its picks are undone and
                // claiming stops, so all factions end with the same number of claims.
                if (picks.Count != players)
                {
                    foreach (var pick in picks) allocation.Remove(pick.Claim.Cell);
                    break;
                }
                foreach (var (owner, claim) in picks)
                {
                    claimed[owner].Add(claim.Cell);
                    // Aiming rounds and anchor rounds store the pick as the faction's anchor for
                    // the next extending rounds.
                    if (round < perFaction || (round - perFaction) % anchorEvery == 0) anchors[owner] = claim.Cell;
                }
                claimedRounds++;
            }
            for (int owner = 0; owner < players; owner++)
                foreach (var cell in claimed[owner]) grid[cell.Y][cell.X] = GameEngine.OwnerSymbols[owner];
        }

        var objects = new List<GeneratedObject>();
        // Object sites are neutral cells more than two steps from every town, read after claims
        // have been painted.
        var open = siteBoard.Where(c => At(c) == 'N' && townList.All(t => Distance(c, t) > 2)).ToList();
        var taken = new HashSet<(int X, int Y)>();
        if (stellarHarvesters)
        {
            var harvesterRng = new SeededRandom($"harvesters:{seed}");
            var reach = factionTowns.Select(t => BoardFlow(t)).ToArray(); var sites = new List<(int X, int Y)>();
            // For each cell, takes the two nearest faction distances. It keeps cells at least
            // three steps from the nearest faction and reachable. It ranks cells by even distance
            // between those two factions, a nearest distance close to 5, and jitter.
            var ranked = open.Select(c => (Cell: c, Nearest: reach.Select(r => r.GetValueOrDefault(c, 10000)).Order().Take(2).ToArray(), Jitter: harvesterRng.Next() * 3))
                .Where(e => e.Nearest[0] >= 3 && e.Nearest[0] < 10000)
                .OrderByDescending(e => e.Jitter - (e.Nearest[1] - e.Nearest[0]) * 2 - Math.Abs(e.Nearest[0] - 5) * .5).ToList();
            foreach (var entry in ranked)
            {
                // Harvester count is one per 70 land cells, clamped to 1–8. Here land counts the
                // region before walls and forest.
                if (sites.Count >= Math.Clamp(Round(main.Count / 70d), 1, 8)) break;
                // Harvesters stay at least five steps apart. A skipped cell does not end the loop.
                if (sites.Any(s => Distance(s, entry.Cell) < 5)) continue;
                sites.Add(entry.Cell); taken.Add(entry.Cell);
                objects.Add(new() { At = [entry.Cell.X, entry.Cell.Y], Feature = "gold-mine" });
            }
        }
        if (ionStorms)
        {
            var stormRng = new SeededRandom($"ion-storms:{seed}");
            for (int storm = 0; storm < Math.Clamp(Round(main.Count / 60d), 1, 8); storm++)
            {
                // Each storm seed must be more than three steps from every town and not already
                // used. Growth cells need only meet the two-step rule of open.
                var valid = open.Where(c => !taken.Contains(c) && townList.All(t => Distance(c, t) > 3)).ToList(); if (valid.Count == 0) break;
                var cells = new List<(int X, int Y)> { valid[(int)(stormRng.Next() * valid.Count)] };
                int size = 3 + (int)(stormRng.Next() * 4); taken.Add(cells[0]);
                while (cells.Count < size)
                {
                    // Each storm grows by random open, unused neighbours to 3–6 cells, and stops
                    // early when none remain.
                    var frontier = cells.SelectMany(Neighbors).Where(n => open.Contains(n) && !taken.Contains(n)).Distinct().ToList(); if (frontier.Count == 0) break;
                    var cell = frontier[(int)(stormRng.Next() * frontier.Count)]; cells.Add(cell); taken.Add(cell);
                }
                foreach (var cell in cells) objects.Add(new() { At = [cell.X, cell.Y], Terrain = "swamp" });
            }
        }
        if (cargo)
        {
            var cargoRng = new SeededRandom($"cargo:{seed}");
            // Cargo drops go on distinct unused open cells. There is one per 25 land cells,
            // clamped to 2–24, each worth 5, 10, 15 or 20.
            foreach (var cell in cargoRng.Shuffle(open.Where(c => !taken.Contains(c))).Take(Math.Clamp(Round(main.Count / 25d), 2, 24))) objects.Add(new() { At = [cell.X, cell.Y], Cargo = 5 * (1 + (int)(cargoRng.Next() * 4)) });
        }
        var lines = grid.Select(row => new string(row)).ToList();
        // The name falls back to "island" for a null or blank seed. Data is the rows joined with
        // '\n', and ForestPercent is the clamped value.
        return new GeneratedMap { Name = $"Uncharted {(string.IsNullOrWhiteSpace(seed) ? "island" : seed.Trim())}", Seed = seed, Width = columns, Height = rows, PlayerCount = players, ForestPercent = Round(forest * 100), TownsPerFaction = perFaction, ScatteredClaims = scatteredClaims, IonStorms = ionStorms, StellarHarvesters = stellarHarvesters, Cargo = cargo, Objects = objects, Shape = shape, Placement = placement, ClaimedTilesPerFaction = claimedRounds, Rows = lines, Data = string.Join('\n', lines) };
    }

    /// <summary>
    /// Projects the point onto segment a–b, clamps the parameter to the segment and measures to
    /// that point. For point (0,1) and segment (−1,0)–(1,0), t = 0.5 and the distance is 1.
    /// </summary>
    internal static double DistanceToSegment(double x, double y, double ax, double ay, double bx, double by) { double t = Math.Clamp(((x - ax) * (bx - ax) + (y - ay) * (by - ay)) / ((bx - ax) * (bx - ax) + (by - ay) * (by - ay)), 0, 1); return Hypot(x - ax - t * (bx - ax), y - ay - t * (by - ay)); }

    /// <summary>
    /// Working record for one start. Cells holds the town plus up to three neighbours, and
    /// Expansion is the reach within four steps, used to order the snake deal.
    /// </summary>
    private sealed class Start
    {
        public (int X, int Y) Town;
        public int Expansion;
        public List<(int X, int Y)> Cells = new();
    }

    /// <summary>
    /// Candidate claim cell with fixed jitter and cached neighbours, so each round's scoring reuses
    /// the same random tiebreak.
    /// </summary>
    private sealed record Claim((int X, int Y) Cell, double Jitter, List<(int X, int Y)> Neighbors);
}
