/*
 * Serializable value pairing two world positions, from and to, as one segment.
 */
using UnityEngine;

[System.Serializable]
public struct ArtCut {
  public Vector3 from, to;
  public ArtCut(Vector3 from, Vector3 to) { this.from = from; this.to = to; }
}
