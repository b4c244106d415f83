using System;
using System.IO;
using System.Linq;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Sensors;
using UnityEngine;
using Xunit;

// The engine stand-in's frame loop is one static scene
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AgentTests
{
    // The example's scene after its first frame, with the agent's own decisions held back so that a test hands
    // it the actions
    static (BlockProviderAgent agent, GridManager grid, GameManager game, SimulatedPlayer player) Scene()
    {
        var scene = Example.BuildScene();
        // Disabled before the first frame so that Engine.Step does not let the agent choose shapes
        // itself.
        scene.agent.enabled = false;
        Engine.Step();
        scene.agent.Initialize();
        return scene;
    }

    static bool Place(GridManager grid, string shapeName, int x, int y)
    {
        // Throws unless exactly one available shape has this name.
        grid.SpawnSpecificBlock(grid.availableBlocks.Single(shape => shape.shapeName == shapeName));
        return grid.PlaceBlock(grid.currentBlocks.Last(), x, y);
    }

    // Singles that leave no room for a 3x3 square anywhere
    static void BlockSquares(GridManager grid)
    {
        // Any 3x3 window on the 8-wide board spans a column and a row from {2, 5}, so it covers
        // one of these cells.
        foreach (int x in new[] { 2, 5 }) foreach (int y in new[] { 2, 5 }) Place(grid, "Single", x, y);
    }

    // The agent's actions for shapes, by their index in the name-ordered list
    static ActionBuffers Deal(GridManager grid, params string[] shapeNames) => new ActionBuffers(shapeNames
        .Select(name => grid.availableBlocks.Select(shape => shape.shapeName).OrderBy(n => n).ToList().IndexOf(name)).ToArray());

    static string Output(Action run)
    {
        TextWriter standardOutput = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        // Console.Out comes back even when run throws.
        try { run(); } finally { Console.SetOut(standardOutput); }
        return output.ToString();
    }

    [Fact]
    public void StartUpFindsTheStandardShapesAndNeedsItsGrid()
    {
        var scene = Example.BuildScene();
        BlockProviderAgent unwired = new GameObject("Unwired").AddComponent<BlockProviderAgent>();
        Engine.Step();
        Assert.True(scene.agent.enabled);
        Assert.Equal(15, scene.grid.availableBlocks.Count);
        // An agent with no grid wired disables itself at start-up.
        Assert.False(unwired.enabled);
    }

    [Fact]
    public void EpisodeBeginResetsTheGameAndTheNextStepDeals()
    {
        var scene = Scene();
        Place(scene.grid, "Square2x2", 0, 0);
        scene.grid.SpawnSpecificBlock(scene.grid.availableBlocks[0]);
        scene.agent.OnEpisodeBegin();
        Assert.Equal(0, scene.game.Score);
        Assert.Equal(0, scene.grid.GetGridState().Cast<int>().Sum());
        Assert.Empty(scene.grid.currentBlocks);
        scene.agent.enabled = true;
        Engine.Step();
        // Three dealt, and the player has placed one
        Assert.Equal(2, scene.grid.currentBlocks.Count);
        Assert.True(scene.game.Score > 0);
    }

    [Fact]
    public void ObservationsAreTheCellsRowByRowThenTheBoardSummary()
    {
        var scene = Scene();
        Place(scene.grid, "Line2H", 0, 0);
        Place(scene.grid, "Single", 0, 2);
        var sensor = new VectorSensor();
        scene.agent.CollectObservations(sensor);
        // 64 cells of the 8x8 board plus 4 summary values.
        Assert.Equal(68, sensor.Observations.Count);
        Assert.Equal(3f, sensor.Observations.Take(64).Sum());
        Assert.Equal(new[] { 1f, 1f, 0f }, sensor.Observations.Take(3));
        // Row 2 starts at index 2 * 8 = 16.
        Assert.Equal(1f, sensor.Observations[16]); // (0, 2)
        // Density, aggregate height, bumpiness, holes
        Assert.Equal(new[] { 3f / 64, 4f, 3f, 1f }, sensor.Observations.Skip(64));
    }

    [Fact]
    public void ActionDealsTheClampedShapesAndIsIgnoredWhileASetRuns()
    {
        var scene = Scene();
        // 99 clamps to index 14, Square3x3, and -5 to index 0, Corner0.
        scene.agent.OnActionReceived(new ActionBuffers(new[] { 99, -5, 4 })); // 4: Line2H by name
        // Ignored because the first set is still in the dock.
        scene.agent.OnActionReceived(Deal(scene.grid, "Single", "Single", "Single"));
        Assert.Equal(new[] { "Square3x3", "Corner0", "Line2H" }, scene.grid.currentBlocks.Select(block => block.shape.shapeName));
    }

    [Fact]
    public void ASetEarnsItsLinesAndAStuckPlayerEndsTheEpisode()
    {
        var scene = Scene();
        // Line3H at x 5 to 7 then completes row 0.
        Place(scene.grid, "Line5H", 0, 0);
        scene.agent.OnActionReceived(Deal(scene.grid, "Single", "Line3H", "Single"));
        for (int frame = 0; frame < 3; frame++) Engine.Step();
        Assert.Equal(0.05f + 0.2f, scene.agent.GetCumulativeReward(), 5);

        scene = Scene();
        BlockSquares(scene.grid);
        // No 3x3 square fits, so the player is stuck at once.
        string output = Output(() => scene.agent.OnActionReceived(Deal(scene.grid, "Square3x3", "Square3x3", "Square3x3")));
        Assert.Contains("Episode 1 ended, cumulative reward -1.000", output);
        Assert.Equal(1, scene.agent.CompletedEpisodes);
    }

    [Fact]
    public void HeuristicGivesZerosForAWrongBranchCount()
    {
        int[] branches = { 7, 7 };
        Scene().agent.Heuristic(new ActionBuffers(branches));
        // Two branches instead of three, so every branch is set to 0.
        Assert.Equal(new[] { 0, 0 }, branches);
    }

    [Fact]
    public void TheExampleRunsTheEpisodesAsked()
    {
        string output = Output(() => Example.Main(new[] { "2" }));
        Assert.Equal(2, output.Split('\n').Count(line => line.StartsWith("Episode ")));
    }

    [Fact]
    public void PlacementIsRefusedOffTheBoardAndOnAFilledCellAndClearsARowAndAColumnTogether()
    {
        var scene = Scene();
        // Row 0 is filled except (0, 0).
        Assert.True(Place(scene.grid, "Line5H", 1, 0) && Place(scene.grid, "Line2H", 6, 0));
        Assert.True(Place(scene.grid, "Line5V", 0, 1) && Place(scene.grid, "Line2V", 0, 6));
        // Would reach x = 8, off the board.
        Assert.False(Place(scene.grid, "Line5H", 4, 1));
        Assert.False(Place(scene.grid, "Single", 1, 0));
        Assert.Equal(2, scene.grid.currentBlocks.Count); // Refused blocks stay in the dock
        Assert.True(Place(scene.grid, "Single", 0, 0));
        Assert.Equal(2, scene.grid.GetLastLinesCleared());
        Assert.Equal(0, scene.grid.GetGridState().Cast<int>().Sum());
        // 5 + 2 + 5 + 2 + 1 = 15 cells placed, plus 10 for each of the two cleared lines.
        Assert.Equal(15 + 2 * 10, scene.game.Score);
    }

    [Fact]
    public void GameOverWhenNoAvailableShapeFits()
    {
        var scene = Scene();
        BlockSquares(scene.grid);
        Assert.False(scene.grid.CheckGameOver());
        scene.grid.availableBlocks = scene.grid.availableBlocks.Where(shape => shape.shapeName == "Square3x3").ToList();
        Assert.True(scene.grid.CheckGameOver());
    }

    [Fact]
    public void PlayerPrefersFewerHolesThenLessBumpiness()
    {
        var scene = Scene();
        Place(scene.grid, "Line2H", 1, 0);
        scene.grid.SpawnSpecificBlock(scene.grid.availableBlocks.Single(shape => shape.shapeName == "Line2H"));
        scene.player.RequestPlayTurn();
        Engine.Step();
        Assert.True(scene.player.IsTurnComplete);
        // Beside the first line the heights are 0,1,1,1,1: bumpiness 2 against 4 for a gap or for
        // stacking.
        Assert.True(scene.grid.IsCellOccupied(3, 0) && scene.grid.IsCellOccupied(4, 0));
    }
}
