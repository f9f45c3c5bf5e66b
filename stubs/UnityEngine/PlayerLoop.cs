// Engine stand-in for UnityEngine.LowLevel.PlayerLoop: the tree of systems that Player runs once a frame.
// The phase types are those of UnityEngine.PlayerLoop; the steps inside them are the stand-in's own engine work.
using System;

namespace UnityEngine.LowLevel
{
    /// <summary>
    /// Builds a default tree of eight phases, of which four hold steps, each an updateDelegate into
    /// Player, and keeps the current tree in a static field.
    /// </summary>
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();

        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        public IntPtr updateFunction;
        public IntPtr loopConditionFunction;
    }

    public static class PlayerLoop
    {
        static PlayerLoopSystem sCurrent = GetDefaultPlayerLoop();

        public static PlayerLoopSystem GetDefaultPlayerLoop()
        {
            return new PlayerLoopSystem
            {
                subSystemList = new[]
                {
                    Phase(typeof(UnityEngine.PlayerLoop.TimeUpdate)),
                    Phase(typeof(UnityEngine.PlayerLoop.Initialization)),
                    Phase(typeof(UnityEngine.PlayerLoop.EarlyUpdate),
                        Step(typeof(UnityEngine.PlayerLoop.EarlyUpdate.UpdateInputManager), Player.ProcessInput),
                        Step(typeof(UnityEngine.PlayerLoop.EarlyUpdate.UpdatePreloading), Player.CompleteAsyncOperations)),
                    Phase(typeof(UnityEngine.PlayerLoop.FixedUpdate)),
                    Phase(typeof(UnityEngine.PlayerLoop.PreUpdate)),
                    Phase(typeof(UnityEngine.PlayerLoop.Update),
                        Step(typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate), Player.RunUpdate),
                        Step(typeof(UnityEngine.PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate), Player.RunCoroutines),
                        Step(typeof(UnityEngine.PlayerLoop.Update.ScriptRunDelayedTasks), Player.RunDelayedTasks)),
                    Phase(typeof(UnityEngine.PlayerLoop.PreLateUpdate),
                        Step(typeof(UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate), Player.RunLateUpdate)),
                    Phase(typeof(UnityEngine.PlayerLoop.PostLateUpdate),
                        Step(typeof(UnityEngine.PlayerLoop.PostLateUpdate.PlayerSendFrameComplete), Player.RunEndOfFrame)),
                }
            };
        }

        static PlayerLoopSystem Phase(Type type, params PlayerLoopSystem[] steps)
        {
            return new PlayerLoopSystem { type = type, subSystemList = steps };
        }

        static PlayerLoopSystem Step(Type type, PlayerLoopSystem.UpdateFunction update)
        {
            return new PlayerLoopSystem { type = type, updateDelegate = update };
        }

        public static PlayerLoopSystem GetCurrentPlayerLoop()
        {
            // The stored tree comes back with its arrays shared, so editing a subsystem of the
            // result changes the running loop without SetPlayerLoop, unlike Unity's freshly built
            // copy.
            return sCurrent;
        }

        public static void SetPlayerLoop(PlayerLoopSystem loop)
        {
            sCurrent = loop;
        }
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct TimeUpdate
    {
    }

    public struct Initialization
    {
    }

    public struct EarlyUpdate
    {
        public struct UpdateInputManager
        {
        }

        public struct UpdatePreloading
        {
        }
    }

    public struct FixedUpdate
    {
    }

    public struct PreUpdate
    {
    }

    public struct Update
    {
        public struct ScriptRunBehaviourUpdate
        {
        }

        public struct ScriptRunDelayedDynamicFrameRate
        {
        }

        public struct ScriptRunDelayedTasks
        {
        }
    }

    public struct PreLateUpdate
    {
        public struct ScriptRunBehaviourLateUpdate
        {
        }
    }

    public struct PostLateUpdate
    {
        public struct PlayerSendFrameComplete
        {
        }
    }
}
