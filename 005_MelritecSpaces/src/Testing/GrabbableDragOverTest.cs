/*
 * Visual test target for grab drag-over events. The child MeshRenderer is tinted white at rest,
 * blue while a grabbable hovers over it and green when one is released over it. On release it also
 * moves the grabbable 0.2 units above this object and stops its rigidbody.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Melritec.Spaces.Testing
{
  public class GrabbableDragOverTest : MonoBehaviour, Pritatec.IGrabbableDragOverHandler
  {
    private MaterialPropertyBlock mpb;
    private MeshRenderer renderer;

    private void Awake()
    {
      mpb = new MaterialPropertyBlock();
      renderer = GetComponentInChildren<MeshRenderer>();
    }
    private void Start()
    {
      // Both colour names are set so the tint applies whether the shader exposes _Color or
      // _BaseColor.
      mpb.SetColor("_Color", Color.white);
      mpb.SetColor("_BaseColor", Color.white);
      renderer.SetPropertyBlock(mpb);
    }
    public void OnGrabbableHoverEnter(Pritatec.SYLERIX_Controller controller, Pritatec.Grabbable grabbable)
    {
      mpb.SetColor("_Color", Color.blue);
      mpb.SetColor("_BaseColor", Color.blue);
      renderer.SetPropertyBlock(mpb);
    }

    public void OnGrabbableHoverExit(Pritatec.SYLERIX_Controller controller, Pritatec.Grabbable grabbable)
    {
      mpb.SetColor("_Color", Color.white);
      mpb.SetColor("_BaseColor", Color.white);
      renderer.SetPropertyBlock(mpb);
    }

    public void OnGrabbableHoverRelease(Pritatec.SYLERIX_Controller controller, Pritatec.Grabbable grabbable)
    {
      mpb.SetColor("_Color", Color.green);
      mpb.SetColor("_BaseColor", Color.green);
      renderer.SetPropertyBlock(mpb);

      // Velocities are cleared after the move so the dropped object does not keep the motion it
      // had while carried.
      grabbable.transform.position = this.transform.position + Vector3.up * 0.2f;
      grabbable.connectedRigidbody.velocity = Vector3.zero;
      grabbable.connectedRigidbody.angularVelocity = Vector3.zero;
    }
  }
}
