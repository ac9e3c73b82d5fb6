/*
 * Holds a loaded skeleton's bone transforms and an index from bone name to transform. The index is
 * rebuilt whenever the bones array is assigned. Name lookups go through that index, and
 * debug-build assertions cross-check each name against the array.
 */
using System;
using UnityEngine;
using System.Diagnostics;
using System.Collections.Generic;
using Debug = System.Diagnostics.Debug;

namespace SOLBENIX
{
  /// <summary>
  /// Skeleton data.
  /// </summary>
  /// 
  public class SkeletonData
  {
    public Avatar avatar;

    Transform[] _bones = null;
    Dictionary<string, Transform> _boneMap = null;
    public Transform root;
    public Vector3[] bonePositions;

    public Transform[] bones
    {
      get { return _bones; }
      // Assigning rebuilds the name map. Dictionary.Add throws if two bones share a name, and a
      // null array throws in foreach.
      set { _bones = value;
        _boneMap = new Dictionary<string, Transform>();
        foreach (Transform t in _bones)
          _boneMap.Add(t.name, t);
      }
    }

		/// <summary>
		/// Linear scan confirming that the name is in the array and also in the map.
		/// </summary>
		public bool DebugValidate( string bname )
		{
			bool debugBoneFound = false;
			foreach( Transform t in _bones )
			{
				if( t.name == bname )
				{
					debugBoneFound = true;
					break;
				}
			}

			return debugBoneFound && (_boneMap.ContainsKey( bname ));
		}

		/// <summary>
		/// Requires bones to have been assigned first, since the map is built only then.
		/// </summary>
		public bool HasBone( string bname )
		{
			return _boneMap.ContainsKey (bname);
		}

    public Transform GetBone(string bname)
    {
      Debug.Assert(this.DebugValidate(bname), "Cannot find bone \"" + bname + "\" among the list of _bones loaded.");

      return _boneMap[bname];
    }

    /// <summary>
    /// Resolves the name to a transform, then finds its position in the array by reference; linear
    /// in the bone count.
    /// </summary>
    public int GetBoneIndex(string bname)
    {
      Debug.Assert(this.DebugValidate(bname), "Cannot find bone \"" + bname + "\" among the list of _bones loaded.");

      Transform boneTransform = _boneMap[bname];
      return Array.IndexOf(_bones, boneTransform);
    }

    /// <summary>
    /// Temporarily sets the first bone's local scale to one, so lossyScale reflects only its
    /// parents; the pose scale is restored afterwards. For example, a parent scaled 2 and a bone
    /// scaled 3 give (2,2,2), not (6,6,6).
    /// </summary>
    public Vector3 GetRootLossyScale()
    {
      if (_bones.Length > 0)
      {
        Vector3 poseScale = _bones[0].localScale;
        _bones[0].localScale = Vector3.one;
        Vector3 totalScale = _bones[0].lossyScale;
        _bones[0].localScale = poseScale;
        return totalScale;
      }

      return Vector3.one;
    }

    /// <summary>
    /// Throws KeyNotFoundException for an unknown name. Both values are local, relative to the
    /// bone's parent.
    /// </summary>
    public void UpdatePosition(string boneName, Vector3 position, Quaternion rotation)
    {
      _boneMap[boneName].localPosition = position;
      _boneMap[boneName].localRotation = rotation;
    }
  }
}
