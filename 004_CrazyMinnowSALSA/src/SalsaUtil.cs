/*
 * Static helpers shared across the suite. They scale values between ranges, list blend shape and
 * animator parameter names, pick a frame time for play or edit mode, rebuild every controller of
 * an Expression from its stored controller variables, and flag controllers that report themselves
 * invalid. Version numbers are read lazily from a text file and cached in static fields;
 * IsVersionGreaterThan reads those fields directly. editorTime is public shared state that GetTime
 * returns outside play mode.
 */
using UnityEngine;

namespace CrazyMinnow.SALSA
{
    /// <summary>
    /// Common utility methods.
    /// </summary>
    public static class SalsaUtil
    {
        public const string BAD_CONFIG = "configuration is not complete. STOP runtime, RESOLVE configuration, and PLAY again. If this is a runtime configuration, this message can be ignored.";

        /// <summary>
        /// Scales the range.
        /// </summary>
        /// <returns>The range.</returns>
        /// <param name="val">Value.</param>
        /// <param name="inMin">In minimum.</param>
        /// <param name="inMax">In max.</param>
        /// <param name="outMin">Out minimum.</param>
        /// <param name="outMax">Out max.</param>
        public static float ScaleRange(float val, float inMin, float inMax, float outMin, float outMax)
        {
            // The input is clamped first, so any value outside inMin..inMax maps to the matching
            // output endpoint.
            val = Mathf.Clamp(val, inMin, inMax);
            // This is a linear map. For example, val 0.5 with input 0..1 and output 10..20 gives
            // (0.5 * 10 / 1) + 10 = 15.
            float newVal = ((val - inMin) * (outMax - outMin) / (inMax - inMin)) + outMin;
            // The absolute value is taken before the final clamp, so a negative mapped result
            // becomes positive. For example, val 0.25 with input 0..1 and output -1..1 maps to
            // -0.5 and returns 0.5.
            return Mathf.Clamp(Mathf.Abs(newVal), outMin, outMax);
        }

        /// <summary>
        /// Gets the blend shapes from a skinned mesh renderer.
        /// </summary>
        /// <returns>The blend shapes.</returns>
        /// <param name="smr">Skinned mesh renderer.</param>
        public static string[] GetBlendShapes(SkinnedMeshRenderer smr)
        {
            string[] blendShapes;

            // A null renderer or mesh yields an empty array rather than null, so callers can
            // always read Length.
            if (smr != null && smr.sharedMesh != null)
            {
                blendShapes = new string[smr.sharedMesh.blendShapeCount];

                if (blendShapes.Length > 0)
                {
                    for (int i = 0; i < blendShapes.Length; i++)
                    {
                        // Names are stored in blend shape index order, so an array position can be
                        // used directly as a blend shape index.
                        blendShapes[i] = smr.sharedMesh.GetBlendShapeName(i);
                    }
                }
            }
            else
            {
                blendShapes = new string[] { };
            }

            return blendShapes;
        }

        /// <summary>
        /// Gets the correct frame time. Depends isPlaying().
        /// </summary>
        /// <returns>The time.</returns>
        /// <param name="ignoreTimeScaling">If set to <c>true</c> ignore time scaling.</param>
        public static float GetTime(bool ignoreTimeScaling = false)
        {
            // Outside play mode the static editorTime is used, because this method does not
            // advance Time.time there.
            float newTime = (Application.isPlaying) ? Time.time : editorTime;
            
            // When ignoreTimeScaling is true, Time.unscaledTime is returned in both play and edit
            // mode, so editorTime is consulted only when scaling is not ignored.
            if (!ignoreTimeScaling)
            {
                return newTime;
            }

            return Time.unscaledTime;
        }

        public static string[] GetAnimatorParameters(Animator animator)
        {
            // An animator that is not yet initialized is rebound first, before its parameter count
            // and names are read.
            if (animator != null && !animator.isInitialized)
            {
                animator.Rebind();
            }

            string[] parameters;

            // A null animator yields an empty array. Otherwise names are stored in parameter index
            // order, which matches the index passed to GetParameter elsewhere.
            if (animator != null)
            {
                parameters = new string[animator.parameterCount];

                if (parameters.Length > 0)
                {
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        parameters[i] = animator.GetParameter(i).name;
                    }
                }
            }
            else
            {
                parameters = new string[] { };
            }

            return parameters;
        }

        public static Color ConvertColor(int r, int g, int b, int a = 255)
        {
            // Maps 0–255 channel values to Unity's 0–1 range. For example, (255, 128, 0) gives (1,
            // about 0.502, 0, 1), with alpha defaulting to opaque.
            return new Color(r / 255f, g / 255f, b / 255f, a / 255f);
        }

        /// <summary>
        /// Updates the expression controller for runtime shape capture.
        /// </summary>
        /// <param name="expData">Expression data.</param>
        public static void RuntimeUpdateExpressionController(Expression expData)
        {
            // components and controllerVars are indexed in parallel, so controllerVars must be at
            // least as long as components. Each component's controller is replaced with a new
            // instance built from the variables at the same index.
            for (int i = 0; i < expData.components.Count; i++)
            {
                switch (expData.components[i].controlType)
                {
                    case ExpressionComponent.ControlType.Shape:
                        expData.components[i].controller = new ShapeController(
                                                                expData.controllerVars[i].smr,
                                                                expData.controllerVars[i].blendIndex,
                                                                expData.controllerVars[i].minShape,
                                                                expData.controllerVars[i].maxShape);
                        break;
                    case ExpressionComponent.ControlType.Bone:
                        // Bone controllers take their offset flags from the component itself, not
                        // from controllerVars.
                        expData.components[i].controller = new BoneController(
                                                                expData.controllerVars[i].bone,
                                                                expData.controllerVars[i].startTform,
                                                                expData.controllerVars[i].endTform,
                                                                expData.controllerVars[i].fracPos,
                                                                expData.controllerVars[i].fracRot,
                                                                expData.controllerVars[i].fracScl,
                                                                expData.components[i].useOffset,
                                                                expData.components[i].useOffsetFollow);
                        break;
                    case ExpressionComponent.ControlType.Sprite:
                        // Sprite, UGUI, material and texture controllers all receive their asset
                        // lists through the controllerVars getters, together with onState and
                        // isRestNull.
                        expData.components[i].controller = new SpriteController(
                                                                expData.controllerVars[i].spriteRenderer,
                                                                expData.controllerVars[i].GetSprites(),
                                                                expData.controllerVars[i].onState,
                                                                expData.controllerVars[i].isRestNull);
                        break;
                    case ExpressionComponent.ControlType.UguiSprite:
                        expData.components[i].controller = new UguiController(
                                                                expData.controllerVars[i].uguiRenderer,
                                                                expData.controllerVars[i].GetSprites(),
                                                                expData.controllerVars[i].onState,
                                                                expData.controllerVars[i].isRestNull);
                        break;
                    case ExpressionComponent.ControlType.Material:
                        expData.components[i].controller = new MaterialController(
                                                                expData.controllerVars[i].materialRenderer,
                                                                expData.controllerVars[i].GetMaterials(),
                                                                expData.controllerVars[i].onState,
                                                                expData.controllerVars[i].isRestNull);
                        break;
                    case ExpressionComponent.ControlType.Texture:
                        expData.components[i].controller = new TextureController(
                                                                expData.controllerVars[i].textureRenderer,
                                                                expData.controllerVars[i].materialIndex,
                                                                expData.controllerVars[i].GetTextures(),
                                                                expData.controllerVars[i].onState,
                                                                expData.controllerVars[i].isRestNull);
                        break;
                    case ExpressionComponent.ControlType.UMA:
                        expData.components[i].controller = new UmaController(
                                                                expData.controllerVars[i].umaUepProxy,
                                                                expData.controllerVars[i].blendIndex,
                                                                expData.controllerVars[i].uepAmount);
                        break;
                    case ExpressionComponent.ControlType.Animator:
                        // blendIndex is used here as an animator parameter index, so the stored
                        // animator must be non-null and have at least blendIndex + 1 parameters.
                        expData.components[i].controller = new AnimatorController(
                                                                expData.controllerVars[i].animator,
                                                                expData.controllerVars[i].animator.GetParameter(expData.controllerVars[i].blendIndex),
                                                                expData.controllerVars[i].blendIndex,
                                                                expData.controllerVars[i].isTriggerParameterBiDirectional);
                        break;
                    case ExpressionComponent.ControlType.Event:
                        expData.components[i].controller = new EventController(
                                                                expData.controllerVars[i].eventIdentityName,
                                                                expData.controllerVars[i].eventSender);
                        break;
                    default:
                        // An unmatched type only logs, and the component keeps whatever controller
                        // it already had.
                        Debug.Log("no controller type found. " + expData.name + " component #" + (i).ToString());
                        break;
                }
            }
        }

        public static bool CheckForInvalidComponent(GameObject go, string caller, Expression expression, int index, bool warnOnNullRefs)
        {
            // The method returns true only when a controller exists and reports itself invalid. A
            // null controller returns false, and the warning is optional.
            if (expression.components[index].controller != null && expression.components[index].controller.HasInvalidController())
            {
                if (warnOnNullRefs)
                {
                    Debug.LogWarning(caller + ": The controller for ('" + go.name + "'::" + expression.name + "::" + expression.components[index].name + ") is missing. Ensure you have not deleted it with another script or process.");
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// The sentinel string and the zero fields mean the file has not been read. They keep these
        /// values if the version file is missing.
        /// </summary>
        private static string suiteVersion = "not-configured";
        private static int versionMajor = 0;
        private static int versionMinor = 0;
        private static int versionPatch = 0;
        private static int versionInternal = 0;

        public static string SuiteVersion
        {
            get
            {
                if (suiteVersion == "not-configured")
                {
                    SetSuiteVersion();
                }

                return suiteVersion;
            }
        }

        public static int VersionMajor
        {
            get
            {
                // A zero major version counts as unset. If the file is missing, every getter
                // access calls SetSuiteVersion again.
                if (versionMajor == 0)
                {
                    SetSuiteVersion();
                }

                return versionMajor;
            }
        }

        public static int VersionMinor
        {
            get
            {
                // The minor, patch and internal getters also check versionMajor, because all four
                // fields are filled together in one read.
                if (versionMajor == 0)
                {
                    SetSuiteVersion();
                }

                return versionMinor;
            }
        }

        public static int VersionPatch
        {
            get
            {
                if (versionMajor == 0)
                {
                    SetSuiteVersion();
                }

                return versionPatch;
            }
        }

        public static int VersionInternal
        {
            get
            {
                if (versionMajor == 0)
                {
                    SetSuiteVersion();
                }

                return versionInternal;
            }
        }

        public static void SetSuiteVersion()
        {
            // The path is relative to the project's data folder, and only its first line is read.
            string path = Application.dataPath + "/Plugins/Crazy Minnow Studio/SALSA LipSync/Editor/version.txt";
            if (System.IO.File.Exists(path))
            {
                SalsaUtil.suiteVersion = System.IO.File.ReadAllLines(path)[0];

                int idx1 = SalsaUtil.suiteVersion.IndexOf(".");
                int idx2 = SalsaUtil.suiteVersion.IndexOf(".", idx1+1);
                int idx3 = SalsaUtil.suiteVersion.IndexOf(".", idx2+1);
                SalsaUtil.versionMajor = int.Parse(SalsaUtil.suiteVersion.Substring(0, idx1));
                SalsaUtil.versionMinor = int.Parse(SalsaUtil.suiteVersion.Substring(idx1+1, idx2-idx1-1));
                SalsaUtil.versionPatch = int.Parse(SalsaUtil.suiteVersion.Substring(idx2+1, idx3-idx2-1));
                SalsaUtil.versionInternal = int.Parse(SalsaUtil.suiteVersion.Substring(idx3+1, SalsaUtil.suiteVersion.Length-idx3-1));
            }
        }

        public static bool IsVersionGreaterThan(int maj, int min, int pat = 0)
        {
            // This reads the cached fields without triggering a lazy load, so a version getter or
            // SetSuiteVersion must run first. Otherwise all fields are 0 and any maj above 0
            // returns false.
            if (SalsaUtil.versionMajor > maj || (SalsaUtil.versionMajor == maj && SalsaUtil.versionMinor > min))
            {
                return true;
            }
            else if (SalsaUtil.versionMajor == maj && SalsaUtil.versionMinor == min && SalsaUtil.versionPatch >= pat)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public static int GetSignedID(int id, int opts)
        {
            // The ID is pushed away from zero by opts while its sign is kept. For example, with
            // opts 2, -3 becomes -5 and 3 becomes 5; 0 counts as non-negative and becomes 2.
            return (id < 0) ? id - opts : id + opts;
        }

        /// <summary>
        /// GetTime returns this value outside play mode. Nothing in this class advances it.
        /// </summary>
        public static float editorTime = 0;
    }
}
