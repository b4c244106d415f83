// A plain stand-in for ML-Agents, which no registry serves: the agent's episode and decision cycle, with the
// decisions coming from the agent's own Heuristic, as with the behaviour type Heuristic Only. No trainer is
// rebuilt: each ended episode's cumulative reward is printed instead. It is not ML-Agents.
using System;
using System.Collections.Generic;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Sensors;
using UnityEngine;

namespace Unity.MLAgents
{
    public class Agent : MonoBehaviour
    {
        // The number of discrete action branches, which the Behavior Parameters set in the scene.
        public int discreteBranches;
        private bool episodeBegun, decisionRequested;
        private float cumulativeReward;

        public int CompletedEpisodes { get; private set; }

        public virtual void Initialize() { }
        public virtual void OnEpisodeBegin() { }
        public virtual void CollectObservations(VectorSensor sensor) { }
        public virtual void OnActionReceived(ActionBuffers actions) { }
        public virtual void Heuristic(in ActionBuffers actionsOut) { }

        protected virtual void OnEnable() => Initialize();

        // The first step begins the episode; a requested decision is taken on the next step.
        private void FixedUpdate()
        {
            if (!episodeBegun) { episodeBegun = true; OnEpisodeBegin(); }
            if (!decisionRequested) return;
            decisionRequested = false;
            CollectObservations(new VectorSensor());
            ActionBuffers actions = new ActionBuffers(new int[discreteBranches]);
            Heuristic(in actions);
            OnActionReceived(actions);
        }

        public void RequestDecision() => decisionRequested = true;
        public void AddReward(float increment) => cumulativeReward += increment;
        public float GetCumulativeReward() => cumulativeReward;

        public void EndEpisode()
        {
            CompletedEpisodes++;
            Debug.Log(FormattableString.Invariant($"Episode {CompletedEpisodes} ended, cumulative reward {cumulativeReward:F3}"));
            cumulativeReward = 0f;
            OnEpisodeBegin();
        }
    }
}

namespace Unity.MLAgents.Sensors
{
    public class VectorSensor
    {
        private readonly List<float> observations = new List<float>();

        public IReadOnlyList<float> Observations => observations;

        public void AddObservation(float observation) => observations.Add(observation);
    }
}

namespace Unity.MLAgents.Actuators
{
    public readonly struct ActionSegment<T> where T : struct
    {
        private readonly T[] array;

        public ActionSegment(T[] array) { this.array = array; }

        public int Length => array.Length;
        public T this[int index] { get => array[index]; set => array[index] = value; }
    }

    public readonly struct ActionBuffers
    {
        public ActionSegment<int> DiscreteActions { get; }

        public ActionBuffers(int[] discreteActions) { DiscreteActions = new ActionSegment<int>(discreteActions); }
    }
}
