/*
 * Keeps a set of child sphere colliders along a LineRenderer, spaced over its points and capped at
 * maxColliders, and refreshes them every updateInterval seconds. The LineRenderer is looked up on
 * the first Update, and that frame does no refresh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class DispenserCableColliders : MonoBehaviour
{
    [SerializeField] 
    private int maxColliders = 100;
    [SerializeField] 
    private float updateInterval = 0.1f;
    
    private LineRenderer lineRenderer;
    private List<SphereCollider> sphereColliders;
    private float elapsedTime;

    private void Awake()
    {
        sphereColliders = new List<SphereCollider>();
        elapsedTime = 0f;
    }

    void Update()
    {
        elapsedTime += Time.deltaTime;

        if (lineRenderer == null)
        {
            lineRenderer = GetComponent<LineRenderer>();
            return;
        }

        if (elapsedTime >= updateInterval)
        {
            UpdateColliders();
            elapsedTime = 0f;
        }
    }

    private void UpdateColliders()
    {
        int totalPositions = lineRenderer.positionCount;
        // Radius is half the start width, so the spheres roughly match the drawn line.
        float colliderRadius = lineRenderer.startWidth / 2f;
        // Example: 250 points with a cap of 100 gives an interval of 2.5 and 100 colliders at
        // indices 0, 2 (2.5 rounded to even), 5 … 248; 40 points give an interval of 1 and one
        // collider per point.
        float positionInterval = Mathf.Max(1f, (float)totalPositions / maxColliders);
        int targetColliderCount = Mathf.Min(maxColliders, Mathf.CeilToInt(totalPositions / positionInterval));

        // Add new colliders if needed
        while (sphereColliders.Count < targetColliderCount)
        {
            GameObject colliderObj = new GameObject($"SphereCollider_{sphereColliders.Count}");
            colliderObj.transform.SetParent(transform);
            var sphereCollider = colliderObj.AddComponent<SphereCollider>();
            sphereColliders.Add(sphereCollider);
        }

        // Remove excess colliders if needed
        while (sphereColliders.Count > targetColliderCount)
        {
            var lastCollider = sphereColliders[^1];
            sphereColliders.RemoveAt(sphereColliders.Count - 1);
            Destroy(lastCollider.gameObject);
        }

        // Update existing collider positions and sizes
        for (int i = 0; i < targetColliderCount; i++)
        {
            var positionIndex = Mathf.RoundToInt(i * positionInterval);
            sphereColliders[i].radius = colliderRadius;
            sphereColliders[i].center = lineRenderer.GetPosition(positionIndex);
        }
    }
}
