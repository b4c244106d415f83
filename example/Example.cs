// The start: builds the scene as the Unity scene would and runs the engine stand-in's frames until the number
// of episodes given on the command line (default 1) have ended.
using System.Reflection;
using UnityEngine;

public static class Example
{
    public static (BlockProviderAgent agent, GridManager grid, GameManager game, SimulatedPlayer player) BuildScene()
    {
        Engine.NewScene();
        GameObject board = new GameObject("Board");
        GridManager grid = board.AddComponent<GridManager>();
        GameManager game = board.AddComponent<GameManager>();
        SimulatedPlayer player = board.AddComponent<SimulatedPlayer>();
        BlockProviderAgent agent = new GameObject("Agent").AddComponent<BlockProviderAgent>();
        agent.discreteBranches = 3; // The Behavior Parameters: one branch per dock slot
        Set(grid, "gameManager", game);
        Set(player, "gridManager", grid);
        Set(agent, "gridManager", grid);
        Set(agent, "simulatedPlayer", player);
        Set(agent, "gameManager", game);
        return (agent, grid, game, player);
    }

    // Sets a [SerializeField] reference, as the engine's scene loading does
    static void Set(object component, string field, object value) =>
        component.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(component, value);

    public static void Main(string[] args)
    {
        int episodes = args.Length > 0 ? int.Parse(args[0]) : 1;
        BlockProviderAgent agent = BuildScene().agent;
        while (agent.enabled && agent.CompletedEpisodes < episodes) Engine.Step();
    }
}
