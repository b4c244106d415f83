/*
 * Drives a Unity ML-Agents agent that supplies the blocks: each decision picks three shape
 * indices, spawns those shapes into the dock, and a coroutine then has a simulated player place
 * them one turn at a time. OnEpisodeBegin resets the board and requests the first decision.
 * OnActionReceived turns the three indices into shapes from a name-sorted list and starts the
 * coroutine. The coroutine either ends the episode with a penalty or pays the set reward and
 * requests the next decision. The isSimulationRunning flag is shared between OnActionReceived and
 * the coroutine, so a new action is ignored until the previous set is resolved.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Unity.MLAgents;
using Unity.MLAgents.Sensors;
using Unity.MLAgents.Actuators;
using System.Collections; // Required for Coroutine

/// <summary>
/// Decisions are requested explicitly through RequestDecision, first from OnEpisodeBegin and then
/// only after a set finishes without game over.
/// </summary>
public class BlockProviderAgent : Agent
{
    [Header("Agent Settings")]
    [Tooltip("Reference to the main Grid Manager")]
    [SerializeField] private GridManager gridManager;
    [Tooltip("Reference to the automated player script")]
    [SerializeField] private SimulatedPlayer simulatedPlayer;
    [Tooltip("Reference to the Game Manager")]
    [SerializeField] private GameManager gameManager;

    [Header("Reward Settings")]
    [Tooltip("Base reward multiplier per line cleared by player")]
    [SerializeField] private float lineClearRewardMultiplier = 0.2f;
    [Tooltip("Reward given if the player successfully places all 3 blocks in a set")]
    [SerializeField] private float survivalRewardPerSet = 0.05f;
    [Tooltip("Penalty applied when the game ends (player stuck or board full)")]
    [SerializeField] private float gameOverPenalty = -1.0f;

    // Internal state for mapping shapes
    private Dictionary<string, int> shapeNameToIndexMap = new Dictionary<string, int>();
    /// <summary>
    /// An action value is an index into this list, so keeping the list order stable keeps each
    /// index pointing at the same shape.
    /// </summary>
    private List<BlockShape> availableShapeList; // Cache the list
    /// <summary>
    /// Holds one entry per player turn of the current set and is emptied when each simulation
    /// starts.
    /// </summary>
    private List<int> currentSetLinesCleared = new List<int>();
    /// <summary>
    /// Copied once in Initialize; the observation vector has gridWidth*gridHeight occupancy values
    /// plus four summary values.
    /// </summary>
    private int gridWidth; // Cache grid dims
    private int gridHeight;

    /// <summary>
    /// Every return path of SimulatePlayingTheSet resets this flag, either before EndEpisode or
    /// before the next RequestDecision.
    /// </summary>
    private bool isSimulationRunning = false; // Flag to prevent double simulations

    /// <summary>
    /// A missing grid or player reference, or an empty shape list, disables the component; a
    /// missing GameManager is only reported later, in OnEpisodeBegin.
    /// </summary>
    public override void Initialize()
    {
        // Cache essential components
        if (gridManager == null) { Debug.LogError("GridManager reference not set in BlockProviderAgent!", this); enabled = false; return; }
        if (simulatedPlayer == null) { Debug.LogError("SimulatedPlayer reference not set in BlockProviderAgent!", this); enabled = false; return; }

        gridWidth = gridManager.gridWidth;
        gridHeight = gridManager.gridHeight;

        // This can return without setting availableShapeList, which is why the list is checked
        // again right after.
        PopulateShapeMapsAndList(); // Uses gridManager.availableBlocks directly

        if (availableShapeList == null || availableShapeList.Count == 0)
        {
            Debug.LogError("No available shapes found for the agent during Initialize! Check BlockShape and GridManager initialization.", this);
            enabled = false; return;
        }
        Debug.Log($"BlockProviderAgent Initialized successfully. Found {availableShapeList.Count} shapes.");
    }

    void PopulateShapeMapsAndList()
    {
        // Returns at once when the list is already filled, so later calls keep the first list and
        // map.
        if (availableShapeList != null && availableShapeList.Count > 0) return;
        if (gridManager.availableBlocks == null || gridManager.availableBlocks.Count == 0) {
            Debug.LogWarning("[Agent Init] GridManager.availableBlocks empty on Agent init. Attempting manual population from BlockShape.");
            // Writes the fallback shapes back into GridManager so both objects work from the same
            // collection.
            gridManager.availableBlocks = BlockShape.GetStandardShapes();
        }
        if (gridManager.availableBlocks == null || gridManager.availableBlocks.Count == 0) {
            Debug.LogError("[Agent Init] Failed to populate GridManager.availableBlocks! Cannot proceed with shapes.", this);
            return;
        }

        // Use distinct shapes from GridManager, ordered by name
        availableShapeList = gridManager.availableBlocks
                                       .Where(s => s != null && !string.IsNullOrEmpty(s.shapeName))
                                       .OrderBy(s => s.shapeName)
                                       .Distinct() // This might not work well if shapes aren't reference-equal
                                       .ToList();

        // Entries that share a name and still survive Distinct keep separate list indices, and
        // each remains a valid action, but the map records only the first index for that name.
        shapeNameToIndexMap.Clear();
        for(int i = 0; i < availableShapeList.Count; i++) {
            if(!shapeNameToIndexMap.ContainsKey(availableShapeList[i].shapeName)) {
                shapeNameToIndexMap.Add(availableShapeList[i].shapeName, i);
            } else { Debug.LogWarning($"[Agent Init] Duplicate shape name '{availableShapeList[i].shapeName}' found during map population. Using the first instance."); }
        }
        Debug.Log($"[Agent Init] Populated Shape List/Map. Found {availableShapeList.Count} unique shapes from GridManager.");
    }

    /// <summary>
    /// A missing GameManager leaves the score as it was, but the grid and dock are still cleared
    /// and the first decision is still requested.
    /// </summary>
    public override void OnEpisodeBegin()
    {
        Debug.Log($"====== [Agent Episode Begin] Starting new episode ======");
        if (gridManager == null || simulatedPlayer == null) { Debug.LogError("References lost on Episode Begin!"); return; }
        if (gameManager == null) { Debug.LogError("GameManager reference not set in BlockProviderAgent! Cannot reset score.", this); }
        else { Debug.Log($"[Agent Episode Begin] Resetting score."); gameManager.ResetScore(); }
        gridManager.ClearGrid();
        ClearExistingDockBlocks();
        Debug.Log($"[Agent Episode Begin] Requesting initial decision for the first set.");
        RequestDecision();
    }

     void ClearExistingDockBlocks()
     {
        // Iterates over a copy so the loop is not disturbed if RemoveBlock changes currentBlocks.
        var blocksToClear = new List<BlockController>(gridManager.currentBlocks);
        if (blocksToClear.Count > 0) Debug.Log($"[Agent Clear Dock] Clearing {blocksToClear.Count} existing dock blocks GameObjects.");
        foreach (var block in blocksToClear) {
            if (block != null && block.gameObject != null) {
                gridManager.RemoveBlock(block);
                Destroy(block.gameObject);
            }
        }
        // The final Clear also drops null entries that the loop skipped.
        gridManager.currentBlocks.Clear();
     }

    /// <summary>
    /// With an 8x8 grid this adds 64 occupancy values, row by row with y in the outer loop, then
    /// density, aggregate height, bumpiness and holes, for 68 floats; when gridManager is null it
    /// adds nothing.
    /// </summary>
    public override void CollectObservations(VectorSensor sensor)
    {
        if (gridManager == null) { return; }
        for (int y = 0; y < gridHeight; y++) {
            for (int x = 0; x < gridWidth; x++) {
                sensor.AddObservation(gridManager.IsCellOccupied(x, y) ? 1.0f : 0.0f);
            }
        }
         int[,] currentGrid = gridManager.GetGridState();
         // Counts cells equal to 1 in the grid state, so 16 filled cells out of 64 give 0.25.
         float density = (float)currentGrid.Cast<int>().Count(cell => cell == 1) / (gridWidth * gridHeight);
         int aggregateHeight = gridManager.CalculateAggregateHeight(currentGrid);
         int bumpiness = gridManager.CalculateBumpiness(currentGrid);
         int holes = gridManager.CalculateHoles(currentGrid);
         sensor.AddObservation(density); sensor.AddObservation(aggregateHeight); sensor.AddObservation(bumpiness); sensor.AddObservation(holes);
    }

    public override void OnActionReceived(ActionBuffers actions)
    {
        // Prevents a second action from spawning over a set that is still being played.
        if (isSimulationRunning) { // Simple lock to prevent issues if action comes twice somehow
             Debug.LogWarning("[Agent Action] Received action while simulation was already running. Ignoring this action.");
             return;
        }

        if (gridManager == null || simulatedPlayer == null || availableShapeList == null || availableShapeList.Count == 0) {
             Debug.LogError("[Agent Action] Cannot execute action - Components or Shape List not ready. Ending episode.");
             EndEpisode(); return;
        }

        // Action buffer contains three indices (Branch 0, 1, 2)
        int shapeIndex0 = actions.DiscreteActions[0];
        int shapeIndex1 = actions.DiscreteActions[1];
        int shapeIndex2 = actions.DiscreteActions[2];

        // Validate indices
        shapeIndex0 = Mathf.Clamp(shapeIndex0, 0, availableShapeList.Count - 1);
        shapeIndex1 = Mathf.Clamp(shapeIndex1, 0, availableShapeList.Count - 1);
        shapeIndex2 = Mathf.Clamp(shapeIndex2, 0, availableShapeList.Count - 1);

        // The indices were clamped to [0, Count-1], so with 7 shapes a value of 9 selects index 6;
        // a set may repeat a shape.
        BlockShape shape0 = availableShapeList[shapeIndex0];
        BlockShape shape1 = availableShapeList[shapeIndex1];
        BlockShape shape2 = availableShapeList[shapeIndex2];

        Debug.Log($"[Agent Action] Policy chose indices: {shapeIndex0}, {shapeIndex1}, {shapeIndex2}.");
        Debug.Log($"[Agent Action] Providing set: [{shape0.shapeName}], [{shape1.shapeName}], [{shape2.shapeName}]");

        // Clear dock & Spawn the specific set chosen by the agent instantly
        ClearExistingDockBlocks(); // Call the helper function
        // The dock is emptied just before these spawns, so the coroutine's loop counts down from
        // these three blocks.
        gridManager.SpawnSpecificBlock(shape0);
        gridManager.SpawnSpecificBlock(shape1);
        gridManager.SpawnSpecificBlock(shape2);

        // Start the coroutine to simulate the player clearing these 3 blocks
        isSimulationRunning = true; // Set lock
        Debug.Log($"[Agent Action] Spawning set and starting SimulatePlayingTheSet Coroutine...");
        // The coroutine runs over later frames while OnActionReceived returns immediately, and the
        // flag set above keeps new actions out in the meantime.
        StartCoroutine(SimulatePlayingTheSet());
    }


    /// <summary>
    /// Coroutine to handle the player actively clearing the 3 blocks presented in the dock.
    /// </summary>
    IEnumerator SimulatePlayingTheSet()
    {
        if (simulatedPlayer == null || gridManager == null) {
             Debug.LogError("[Simulate Set] References invalid at start of coroutine! Ending episode.");
             isSimulationRunning = false; // Release lock
             EndEpisode(); yield break;
        }
        Debug.Log($"[Simulate Set START] Simulation coroutine started. Initial Dock Count: {gridManager.currentBlocks.Count}");

        // Resets the per-turn record so only this set's turns are rewarded.
        currentSetLinesCleared.Clear();
        int loopCounter = 0;
        bool setCompletedSuccessfully = false; // Flag to track if the set was fully completed

        // The dock starts with three blocks and each pass asks the player for one placement, so a
        // cap of 5 leaves two spare passes; reaching it with blocks left counts as a failure and
        // costs 1.5 times the game-over penalty.
        while (gridManager.currentBlocks.Count > 0 && loopCounter < 5)
        {
            loopCounter++;
            Debug.Log($"[Simulate Set LOOP {loopCounter}/5] Current Dock Count: {gridManager.currentBlocks.Count}");

            // Checked before every turn, so a set that becomes unplaceable partway through ends
            // the episode with the base penalty.
            bool canPlaceCurrentSet = simulatedPlayer.CheckIfAnyPlacementPossible();
            Debug.Log($"[Simulate Set LOOP {loopCounter}] Check Placeability of Remaining Blocks: {canPlaceCurrentSet}");
            if (!canPlaceCurrentSet) {
                 Debug.LogWarning($"[Simulate Set LOOP {loopCounter}] Player stuck with remaining blocks! Agent provided set leading to impossible continuation. Ending Episode.");
                 AddReward(gameOverPenalty);
                 isSimulationRunning = false;
                 EndEpisode(); yield break;
            }

            Debug.Log($"[Simulate Set LOOP {loopCounter}] Requesting player turn {loopCounter} for one block...");
            // Reset before the request so the wait below cannot pass on a true left over from the
            // previous turn.
            simulatedPlayer.IsTurnComplete = false;
            simulatedPlayer.RequestPlayTurn();
            float waitStartTime = Time.time;
            Debug.Log($"[Simulate Set LOOP {loopCounter}] Waiting for player turn completion (IsTurnComplete=false)...");
            // This wait has no timeout, so the coroutine stays suspended until the player sets
            // IsTurnComplete.
            yield return new WaitUntil(() => simulatedPlayer.IsTurnComplete);
            Debug.Log($"[Simulate Set LOOP {loopCounter}] Player turn {loopCounter} completed (IsTurnComplete=true). Wait time: {Time.time - waitStartTime:F2}s.");

            // Read after the turn completes, so it reflects the placement that was just made.
            int linesClearedThisSpecificTurn = gridManager.GetLastLinesCleared();
            currentSetLinesCleared.Add(linesClearedThisSpecificTurn); // Add to a list for this set
            Debug.Log($"[Simulate Set LOOP {loopCounter}] Player's move cleared: {linesClearedThisSpecificTurn} lines. Total lines this set: {currentSetLinesCleared.Sum()}.");
        }

        // --- Check Outcome After Player Attempts to Clear the Set ---
        if (loopCounter >= 5 && gridManager.currentBlocks.Count > 0) { // Safety break triggered
             Debug.LogError($"[Simulate Set END] Safety Loop Break triggered! Ran {loopCounter}/5 loops. Dock Count: {gridManager.currentBlocks.Count}. Ending episode.");
             // Reached when five turns still leave blocks in the dock.
             AddReward(gameOverPenalty * 1.5f);
             isSimulationRunning = false; // Release lock
             EndEpisode();
        } else if (gridManager.currentBlocks.Count == 0) {
            Debug.Log($"[Simulate Set END] Set Completed Successfully. Dock is empty.");
            setCompletedSuccessfully = true;
        } else {
             // This case should ideally be caught by the CheckIfAnyPlacementPossible inside the loop.
             Debug.LogError($"[Simulate Set END] Loop finished unexpectedly, dock count is {gridManager.currentBlocks.Count}. Stuck check should have caught this earlier! Ending episode.");
             // Reached only if the loop ends with blocks left but fewer than five turns.
             AddReward(gameOverPenalty * 2f);
             isSimulationRunning = false; // Release lock
             EndEpisode();
        }

        // --- Award Reward and Request Next Decision (only if set completed successfully) ---
        if (setCompletedSuccessfully)
        {
            // Per-turn lines of [0, 2, 1] with the default settings give 0.05 + 0 + 0.8 + 0.2 =
            // 1.05; the line total is only logged.
            float reward = survivalRewardPerSet;
            int totalLinesActuallyClearedThisSet = 0;
            foreach(int linesThisTurn in currentSetLinesCleared)
            {
                // Quadratic per turn
                reward += linesThisTurn * linesThisTurn * lineClearRewardMultiplier;

                totalLinesActuallyClearedThisSet += linesThisTurn;
            }

            AddReward(reward);
            Debug.Log($"[Simulate Set END] Applied Set Reward: {reward:F3} (Survival={survivalRewardPerSet:F3}, TotalLines={totalLinesActuallyClearedThisSet})");

            // Check for Game Over condition AFTER placing the set
             if (gridManager.CheckGameOver())
             {
                  // The set reward has already been added, so a game over here still nets 1.05 +
                  // (-1.0) = 0.05 for the example above.
                  Debug.Log($"[Simulate Set END] Game Over detected immediately after placing the last block of the set. Ending episode.");
                  AddReward(gameOverPenalty);
                  isSimulationRunning = false; // Release lock
                  EndEpisode();
             }
             else
             {
                // Set finished, game not over -> Request next decision
                isSimulationRunning = false; // Release lock *before* next decision
                // The lock is released before this call so the next action is not ignored by the
                // guard.
                Debug.Log($"[Simulate Set END] Set complete, game not over. Requesting next decision from agent...");
                RequestDecision();
             }
        } // Else (if not setCompletedSuccessfully) the agent has already been told to EndEpisode in the error handling above.
    } // End of SimulatePlayingTheSet Coroutine


    // --- HEURISTIC METHOD (For Manual Testing) ---
    public override void Heuristic(in ActionBuffers actionsOut)
    {
        // Random.Range with int bounds excludes the upper bound, so each index falls within [0,
        // Count-1] without clamping.
        ActionSegment<int> discreteActions = actionsOut.DiscreteActions;
        // With a wrong branch count, every slot is zeroed instead of filling the three expected
        // slots.
        if (discreteActions.Length != 3) {
            Debug.LogError("[Heuristic] Action buffer size is incorrect! Expected 3 discrete actions.");
            for(int i=0; i < discreteActions.Length; ++i) discreteActions[i] = 0;
            return;
        }
        if (availableShapeList == null || availableShapeList.Count == 0) {
            Debug.LogError("[Heuristic] Cannot provide actions, shape list is empty!");
            discreteActions[0] = 0; discreteActions[1] = 0; discreteActions[2] = 0;
            return;
        }
        // Provide random indices for testing based on available shapes
        discreteActions[0] = UnityEngine.Random.Range(0, availableShapeList.Count);
        discreteActions[1] = UnityEngine.Random.Range(0, availableShapeList.Count);
        discreteActions[2] = UnityEngine.Random.Range(0, availableShapeList.Count);
    }

} // End of BlockProviderAgent class
