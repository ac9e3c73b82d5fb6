/*
 * Builds a Unity bone hierarchy and avatar under a given GameObject from a skeleton definition.
 * Parse first uses the reverse bone-name map to check that every bone Unity requires for a
 * humanoid is named in the definition. That flag decides two things: whether a humanoid
 * description is collected while bones are created in definition order, and whether a human or a
 * generic avatar is built at the end. Positions and rotations are mirrored in X on the way in, and
 * each non-root position is scaled by its parent's BoneScaler entry. Both name maps are static,
 * built on first use and shared by all calls.
 */
using System.Collections.Generic;
using UnityEngine; // HumanBone, Transform, and others

namespace SOLBENIX
{
    class SkeletonParser
    {
        public SkeletonParser()
        {
        }

        // Parse a skeleton definition into a skeleton. If the definition is null, an empty
        // skeleton with a generic avatar is returned. If the skeleton is missing required
        // bones, the bones are still created but the avatar is generic rather than humanoid.
        public static SkeletonData Parse(SkeletonDef def, GameObject obj, BoneScaler scaler)
        {
            SkeletonData outSkel = new SkeletonData();
            if (def == null) {
                // With no definition, the object itself is the root and both arrays are non-null
                // but empty.
                outSkel.root = obj.transform;
                outSkel.bonePositions = new Vector3[0];
                outSkel.avatar = AvatarBuilder.BuildGenericAvatar(obj, "");
                outSkel.bones = new Transform[0];
                return outSkel;
            }

            // Test if we have all the required bones
            bool haveRequiredBones = true;
            // Maps Unity human bone names back to definition names. The indexer below throws if a
            // required Unity name has no entry.
            var reverseBoneMap = GetReverseBoneMap();
            for (int i = 0; i < HumanTrait.BoneCount; i++) {
                if (HumanTrait.RequiredBone(i)) {
                    var requiredName = reverseBoneMap[HumanTrait.BoneName[i]];
                    // List.Find returns null when no bone matches, so one missing required bone is
                    // enough to fall back to a generic avatar; the break skips the remaining
                    // checks.
                    if (def.bones.Find(boneDef => boneDef.name == requiredName) == null) {
                        haveRequiredBones = false;
                        break;
                    }
                }
            }

            // Create bones
            Dictionary<string, Transform> transforms = new Dictionary<string, Transform>();
            // Records the index of each bone created so far, keyed by name, and is used to find a
            // parent's scale. A parent must appear earlier in def.bones than its children, or this
            // lookup and transforms[parent] throw.
            Dictionary<string, int> boneOrder = new Dictionary<string, int>();
            var boneMap = GetBoneMap();

            var jsonBones = def.bones;
            // These arrays run parallel to def.bones: index i holds the created transform and
            // world position for jsonBones[i].
            var bones = new Transform[jsonBones.Count];
            var bonePositions = new Vector3[jsonBones.Count];
            var humanBones = new List<HumanBone>();
            // Holds the rest pose for the humanoid description: the object's own entry plus one
            // entry per bone, filled only when the required bones are present.
            var skeletonBones = new List<SkeletonBone>();
            {
                // Place identity where the root bone goes, since it's not in the skeleton def
                SkeletonBone inner = new SkeletonBone();
                inner.name = obj.name;
                inner.position = Vector3.zero;
                inner.rotation = Quaternion.identity;
                inner.scale = Vector3.one;
                skeletonBones.Add(inner);
            }
            for (int boneIdx = 0; boneIdx < jsonBones.Count; boneIdx++) {
                var jsonBone = jsonBones[boneIdx];

                GameObject inst = new GameObject(jsonBone.name);
                transforms[jsonBone.name] = inst.transform;
                boneOrder[jsonBone.name] = boneIdx;

                var relTranslation = jsonBone.relativeTransform.translation;
                // X is negated to mirror the position; for example, a translation of [1, 2, 3]
                // becomes (-1, 2, 3).
                Vector3 relPos = new Vector3(-relTranslation[0], relTranslation[1], relTranslation[2]);
                if (jsonBone.parent != null)
                {
                    // Root bones are not scaled. Scale multiplies component by component, so with
                    // a parent scale of (2, 1, 1) the position (-1, 2, 3) becomes (-2, 2, 3).
                    relPos.Scale(scaler.GetScale(boneOrder[jsonBone.parent]));
                }

                var relOrientation = jsonBone.relativeTransform.rotation;
                // The array is passed as x, y, z, w. Negating y and z matches the negated X of the
                // position, so [0, 0.7, 0, 0.7] becomes (0, -0.7, 0, 0.7).
                Quaternion relRotation = new Quaternion(
                        relOrientation[0],
                        -relOrientation[1],
                        -relOrientation[2],
                        relOrientation[3]);

                if (haveRequiredBones) {
                    string humanName;
                    // A bone with no Unity name stays out of humanBones but is still added to
                    // skeletonBones below, and humanName is left null.
                    if (boneMap.TryGetValue(jsonBone.name, out humanName)) {
                        HumanBone humanBone = new HumanBone();
                        humanBone.boneName = jsonBone.name;
                        humanBone.humanName = humanName;
                        humanBone.limit.useDefaultValues = true;
                        humanBones.Add(humanBone);
                    }

                    // Move the arms out a little so that SOLBENIX avatars don't get T-posed.
                    Quaternion customRelRotation = relRotation;
                    // The 20 degrees about Z is pre-multiplied, so it applies in the parent's
                    // frame. It goes only into the rest pose given to the avatar; the created
                    // transform keeps the unmodified relRotation.
                    if (humanName == "LeftUpperArm") {
                        customRelRotation = Quaternion.Euler(0, 0, -20) * customRelRotation;
                    }
                    if (humanName == "RightUpperArm") {
                        customRelRotation = Quaternion.Euler(0, 0, 20) * customRelRotation;
                    }

                    SkeletonBone internalBone = new SkeletonBone();
                    internalBone.name = jsonBone.name;
                    internalBone.position = relPos;
                    internalBone.rotation = customRelRotation;
                    internalBone.scale = Vector3.one;
                    skeletonBones.Add(internalBone);
                }

                if (jsonBone.parent != null) {
                    inst.transform.parent = transforms[jsonBone.parent];
                    inst.transform.localPosition = relPos;
                    inst.transform.localRotation = relRotation;
                    inst.transform.localScale = Vector3.one;
                } else {
                    // A root bone sits at obj's origin with identity rotation whatever its
                    // definition transform says. If several bones have no parent, the last one
                    // becomes outSkel.root.
                    inst.transform.parent = obj.transform;
                    inst.transform.localPosition = Vector3.zero;
                    inst.transform.localRotation = Quaternion.identity;
                    inst.transform.localScale = Vector3.one;
                    outSkel.root = inst.transform;
                }

                bones[boneIdx] = inst.transform;
                // Read right after parenting, so the value includes every ancestor's transform and
                // obj's placement at this moment.
                bonePositions[boneIdx] = inst.transform.position;
            }
            outSkel.bones = bones;
            outSkel.bonePositions = bonePositions;

            // Only the humanoid path uses humanBones and skeletonBones; the generic path ignores
            // them.
            if (haveRequiredBones) {
                // Set up the rig
                HumanDescription humanDescription = new HumanDescription();
                humanDescription.human = humanBones.ToArray();
                humanDescription.skeleton = skeletonBones.ToArray();
                humanDescription.armStretch = 0.05f;
                humanDescription.legStretch = 0.05f;
                humanDescription.feetSpacing = 0.0f;
                humanDescription.lowerArmTwist = 0.5f;
                humanDescription.upperArmTwist = 0.5f;
                humanDescription.lowerLegTwist = 0.5f;
                humanDescription.upperLegTwist = 0.5f;

                // Built from obj's hierarchy, which by now holds every created bone.
                outSkel.avatar = AvatarBuilder.BuildHumanAvatar(obj, humanDescription);
            } else {
                outSkel.avatar = AvatarBuilder.BuildGenericAvatar(obj, "");
            }

            return outSkel;
        }

        // Unity has particular names for bones, so map those into an SOLBENIX skeleton
        // Left and right are swapped because SOLBENIX meshes and skeletons are relative to the avatar,
        // but Unity meshes and skeletons are relative to the camera.
        private static Dictionary<string, string> _boneMap;
        /// <summary>
        /// Keys are definition bone names and values are Unity human bone names. The map is built
        /// on the first call, and the same instance is returned afterwards.
        /// </summary>
        private static Dictionary<string, string> GetBoneMap()
        {
            if (_boneMap == null)
            {
                _boneMap = new Dictionary<string, string>();
                _boneMap["PelvisNode"] = "Hips";
                _boneMap["lfThigh"] = "LeftUpperLeg";
                _boneMap["rtThigh"] = "RightUpperLeg";
                _boneMap["lfCalf"] = "LeftLowerLeg";
                _boneMap["rtCalf"] = "RightLowerLeg";
                _boneMap["lfFoot"] = "LeftFoot";
                _boneMap["rtFoot"] = "RightFoot";
                _boneMap["Spine02"] = "Spine";
                _boneMap["Spine04"] = "Chest";
                _boneMap["Neck02"] = "Neck";
                _boneMap["Head"] = "Head";
                _boneMap["lfClavicle"] = "LeftShoulder";
                _boneMap["rtClavicle"] = "RightShoulder";
                _boneMap["lfShoulder"] = "LeftUpperArm";
                _boneMap["rtShoulder"] = "RightUpperArm";
                _boneMap["lfElbow"] = "LeftLowerArm";
                _boneMap["rtElbow"] = "RightLowerArm";
                _boneMap["lfHand"] = "LeftHand";
                _boneMap["rtHand"] = "RightHand";
                _boneMap["lfToes"] = "LeftToes";
                _boneMap["rtToes"] = "RightToes";
                _boneMap["lfThumb01"] = "Left Thumb Proximal";
                _boneMap["lfThumb02"] = "Left Thumb Intermediate";
                _boneMap["lfThumb03"] = "Left Thumb Distal";
                _boneMap["lfFingerIndex01"] = "Left Index Proximal";
                _boneMap["lfFingerIndex02"] = "Left Index Intermediate";
                _boneMap["lfFingerIndex03"] = "Left Index Distal";
                _boneMap["lfFingerMiddle01"] = "Left Middle Proximal";
                _boneMap["lfFingerMiddle02"] = "Left Middle Intermediate";
                _boneMap["lfFingerMiddle03"] = "Left Middle Distal";
                _boneMap["lfFingerRing01"] = "Left Ring Proximal";
                _boneMap["lfFingerRing02"] = "Left Ring Intermediate";
                _boneMap["lfFingerRing03"] = "Left Ring Distal";
                _boneMap["lfFingerPinky01"] = "Left Little Proximal";
                _boneMap["lfFingerPinky02"] = "Left Little Intermediate";
                _boneMap["lfFingerPinky03"] = "Left Little Distal";
                _boneMap["rtThumb01"] = "Right Thumb Proximal";
                _boneMap["rtThumb02"] = "Right Thumb Intermediate";
                _boneMap["rtThumb03"] = "Right Thumb Distal";
                _boneMap["rtFingerIndex01"] = "Right Index Proximal";
                _boneMap["rtFingerIndex02"] = "Right Index Intermediate";
                _boneMap["rtFingerIndex03"] = "Right Index Distal";
                _boneMap["rtFingerMiddle01"] = "Right Middle Proximal";
                _boneMap["rtFingerMiddle02"] = "Right Middle Intermediate";
                _boneMap["rtFingerMiddle03"] = "Right Middle Distal";
                _boneMap["rtFingerRing01"] = "Right Ring Proximal";
                _boneMap["rtFingerRing02"] = "Right Ring Intermediate";
                _boneMap["rtFingerRing03"] = "Right Ring Distal";
                _boneMap["rtFingerPinky01"] = "Right Little Proximal";
                _boneMap["rtFingerPinky02"] = "Right Little Intermediate";
                _boneMap["rtFingerPinky03"] = "Right Little Distal";
            }
            return _boneMap;
        }

        private static Dictionary<string, string> _reverseBoneMap;
        /// <summary>
        /// Built once from the forward map by swapping each pair, so a Unity name such as Hips maps
        /// back to PelvisNode.
        /// </summary>
        private static Dictionary<string, string> GetReverseBoneMap()
        {
            if (_reverseBoneMap == null)
            {
                _reverseBoneMap = new Dictionary<string, string>();
                var boneMap = GetBoneMap();
                foreach (var bone in boneMap)
                {
                    _reverseBoneMap[bone.Value] = bone.Key;
                }
            }
            return _reverseBoneMap;
        }
    }
}
