/*
 * Builds a mesh at start from the vertex, UV and triangle arrays set on this object, adds a mesh
 * filter and renderer, and draws the mesh with the given material.
 */
using FallingSkies.Constants;
using UnityEngine;

public class Border : MonoBehaviour{
    
    public Vector3[] vertices;
    public Vector2[] uvs;
    public int[] triangles;
    public Material material;
    void Start ()
    {
        Mesh mesh = new Mesh();
        gameObject.AddComponent("MeshFilter");
        gameObject.AddComponent("MeshRenderer");
        
        MeshRenderer meshRenderer = GetComponent<MeshRenderer>();
        meshRenderer.material= material;
        
        MeshFilter meshFilter = GetComponent<MeshFilter>();
        meshFilter.mesh = mesh;
        
        mesh.name = "Triangle";
        mesh.Clear();
        mesh.vertices = vertices;
        mesh.uv = uvs;
        // Triangles are assigned after the vertices so that each index, three per triangle, refers
        // to a vertex already in the mesh.
        mesh.triangles = triangles;
    }
}
