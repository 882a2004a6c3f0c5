// Stand-in for UnityEngine.LowLevel.PlayerLoop and the UnityEngine.PlayerLoop system types: the
// frame's systems as a plain tree that can be read, changed and set. The engine host can walk the
// current tree each frame with PlayerLoop.RunFrame: systems with an updateDelegate run it, the
// engine's own systems are handed to the host by their type.
using System;
using System.Collections.Generic;

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        public IntPtr updateFunction;
        public IntPtr loopConditionFunction;

        public delegate void UpdateFunction();

        public override string ToString() => type?.Name ?? "";
    }

    public static class PlayerLoop
    {
        private static PlayerLoopSystem s_Current = GetDefaultPlayerLoop();

        public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(s_Current);

        public static void SetPlayerLoop(PlayerLoopSystem loop) => s_Current = Copy(loop);

        public static PlayerLoopSystem GetDefaultPlayerLoop()
        {
            // Subsystems here carry only a type and leave updateFunction zero, whereas Unity's
            // default loop fills in native function pointers. Their order follows GetNestedTypes,
            // which .NET does not promise to match declaration order.
            PlayerLoopSystem Phase(Type phase) => new PlayerLoopSystem
            {
                type = phase,
                subSystemList = Array.ConvertAll(phase.GetNestedTypes(), t => new PlayerLoopSystem { type = t }),
            };
            return new PlayerLoopSystem
            {
                subSystemList = new[]
                {
                    Phase(typeof(UnityEngine.PlayerLoop.TimeUpdate)),
                    Phase(typeof(UnityEngine.PlayerLoop.Initialization)),
                    Phase(typeof(UnityEngine.PlayerLoop.EarlyUpdate)),
                    Phase(typeof(UnityEngine.PlayerLoop.FixedUpdate)),
                    Phase(typeof(UnityEngine.PlayerLoop.PreUpdate)),
                    Phase(typeof(UnityEngine.PlayerLoop.Update)),
                    Phase(typeof(UnityEngine.PlayerLoop.PreLateUpdate)),
                    Phase(typeof(UnityEngine.PlayerLoop.PostLateUpdate)),
                },
            };
        }

        /// <summary>
        /// Runs one frame of the current loop in order: a system with an updateDelegate calls it,
        /// a system without one (the engine's own) is passed to <paramref name="engineSystem"/>.
        /// </summary>
        internal static void RunFrame(Action<Type> engineSystem)
        {
            Run(s_Current, engineSystem);
        }

        private static void Run(PlayerLoopSystem system, Action<Type> engineSystem)
        {
            if (system.updateDelegate != null) system.updateDelegate();
            else if (system.type != null && system.subSystemList == null) engineSystem?.Invoke(system.type);
            // loopConditionFunction is ignored, so each system runs once per frame. In Unity, the
            // FixedUpdate systems run once per fixed time step, which can be zero or several times
            // a frame.
            if (system.subSystemList == null) return;
            foreach (var sub in system.subSystemList) Run(sub, engineSystem);
        }

        private static PlayerLoopSystem Copy(PlayerLoopSystem s)
        {
            if (s.subSystemList != null) s.subSystemList = Array.ConvertAll(s.subSystemList, Copy);
            return s;
        }
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct TimeUpdate
    {
        public struct WaitForLastPresentationAndUpdateTime { }
    }

    public struct Initialization
    {
        public struct ProfilerStartFrame { }
        public struct UpdateCameraMotionVectors { }
        public struct DirectorSampleTime { }
        public struct AsyncUploadTimeSlicedUpdate { }
        public struct SynchronizeState { }
        public struct SynchronizeInputs { }
        public struct XREarlyUpdate { }
    }

    public struct EarlyUpdate
    {
        public struct PollPlayerConnection { }
        public struct GpuTimestamp { }
        public struct UpdatePreloading { }
        public struct UpdateStreamingManager { }
        public struct UpdateAsyncReadbackManager { }
        public struct UpdateTextureStreamingManager { }
        public struct RendererNotifyInvisible { }
        public struct PlayerCleanupCachedData { }
        public struct UpdateMainGameViewRect { }
        public struct UpdateInputManager { }
        public struct ProcessRemoteInput { }
        public struct ScriptRunDelayedStartupFrame { }
        public struct UpdateKinect { }
        public struct DeliverIosPlatformEvents { }
        public struct DispatchEventQueueEvents { }
        public struct PhysicsResetInterpolatedTransformPosition { }
        public struct SpriteAtlasManagerUpdate { }
        public struct PerformanceAnalyticsUpdate { }
    }

    public struct FixedUpdate
    {
        public struct ClearLines { }
        public struct NewInputFixedUpdate { }
        public struct DirectorFixedSampleTime { }
        public struct AudioFixedUpdate { }
        public struct ScriptRunBehaviourFixedUpdate { }
        public struct DirectorFixedUpdate { }
        public struct LegacyFixedAnimationUpdate { }
        public struct XRFixedUpdate { }
        public struct PhysicsFixedUpdate { }
        public struct Physics2DFixedUpdate { }
        public struct PhysicsClothFixedUpdate { }
        public struct DirectorFixedUpdatePostPhysics { }
        public struct ScriptRunDelayedFixedFrameRate { }
    }

    public struct PreUpdate
    {
        public struct PhysicsUpdate { }
        public struct Physics2DUpdate { }
        public struct PhysicsClothUpdate { }
        public struct CheckTexFieldInput { }
        public struct IMGUISendQueuedEvents { }
        public struct NewInputUpdate { }
        public struct SendMouseEvents { }
        public struct AIUpdate { }
        public struct WindUpdate { }
        public struct UpdateVideo { }
    }

    public struct Update
    {
        public struct ScriptRunBehaviourUpdate { }
        public struct ScriptRunDelayedDynamicFrameRate { }
        public struct ScriptRunDelayedTasks { }
        public struct DirectorUpdate { }
    }

    public struct PreLateUpdate
    {
        public struct AIUpdatePostScript { }
        public struct DirectorUpdateAnimationBegin { }
        public struct LegacyAnimationUpdate { }
        public struct DirectorUpdateAnimationEnd { }
        public struct DirectorDeferredEvaluate { }
        public struct UIElementsUpdatePanels { }
        public struct EndGraphicsJobsAfterScriptUpdate { }
        public struct ConstraintManagerUpdate { }
        public struct ParticleSystemBeginUpdateAll { }
        public struct Physics2DLateUpdate { }
        public struct PhysicsLateUpdate { }
        public struct ScriptRunBehaviourLateUpdate { }
    }

    public struct PostLateUpdate
    {
        public struct PlayerSendFrameStarted { }
        public struct DirectorLateUpdate { }
        public struct ScriptRunDelayedDynamicFrameRate { }
        public struct PhysicsSkinnedClothBeginUpdate { }
        public struct UpdateRectTransform { }
        public struct PlayerUpdateCanvases { }
        public struct UpdateAudio { }
        public struct ParticleSystemEndUpdateAll { }
        public struct UpdateCustomRenderTextures { }
        public struct UpdateAllRenderers { }
        public struct UpdateLightProbeProxyVolumes { }
        public struct EnlightenRuntimeUpdate { }
        public struct UpdateAllSkinnedMeshes { }
        public struct ProcessWebSendMessages { }
        public struct SortingGroupsUpdate { }
        public struct UpdateVideoTextures { }
        public struct UpdateVideo { }
        public struct DirectorRenderImage { }
        public struct PlayerEmitCanvasGeometry { }
        public struct PhysicsSkinnedClothFinishUpdate { }
        public struct FinishFrameRendering { }
        public struct BatchModeUpdate { }
        public struct PlayerSendFrameComplete { }
        public struct UpdateCaptureScreenshot { }
        public struct PresentAfterDraw { }
        public struct ClearImmediateRenderers { }
        public struct XRPostPresent { }
        public struct UpdateResolution { }
        public struct InputEndFrame { }
        public struct TriggerEndOfFrameCallbacks { }
        public struct GUIClearEvents { }
        public struct ShaderHandleErrors { }
        public struct ResetInputAxis { }
        public struct ThreadedLoadingDebug { }
        public struct ProfilerSynchronizeStats { }
        public struct MemoryFrameMaintenance { }
        public struct ExecuteGameCenterCallbacks { }
        public struct XRPreEndFrame { }
        public struct ProfilerEndFrame { }
        public struct GraphicsWarmupPreloadedShaders { }
    }
}
