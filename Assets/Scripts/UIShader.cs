/*
 * Lets a UI object swap the shaders of its child mesh materials to a chosen UI shader and back.
 * Awake, or CacheMaterials later, records each child MeshRenderer's material and original shader,
 * skipping the objects in ignoreList. The static Enable methods then assign uiShader to those
 * materials, and Disable puts the recorded shaders back. The overloads that take a shader name act
 * only on UIShader components whose uiShader has that name, so several components with different
 * shaders can sit on one object.
 */
using UnityEngine;

public class UIShader : MonoBehaviour
{
    //unity vars
    public Shader uiShader;
    public GameObject[] ignoreList;

    //internal
    private MaterialShader[] materialShaders;

    void Awake()
    {
        UpdateMaterialShaders();
    }

    void UpdateMaterialShaders()
    {
        // The true argument includes renderers on inactive children.
        MeshRenderer[] meshRenderers = GetComponentsInChildren<MeshRenderer>( true );
        if ( meshRenderers != null )
        {
            int length = meshRenderers.Length;
            // Entries line up with the renderer array. Slots for ignored or missing renderers keep
            // null fields, which Enable and Disable skip.
            materialShaders = new MaterialShader[length];

            for ( int i = 0; i < length; ++i )
            {
                MeshRenderer renderer = meshRenderers[i];
                if ( renderer )
                {
                    bool hasToIgnore = false;
                    foreach ( GameObject go in ignoreList )
                    {
                        if ( go == renderer.gameObject )
                        {
                            hasToIgnore = true;
                            break;
                        }
                    }

                    //if this renderer doesn't have to be ignored
                    if ( !hasToIgnore )
                    {
                        // Reading renderer.material gives this renderer its own material instance,
                        // so shader swaps affect only this renderer and not others sharing the
                        // asset.
                        Material material = renderer.material;
                        if ( material )
                        {
                            materialShaders[i].meshShader = material.shader;
                        }

                        materialShaders[i].meshMaterial = material;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Re-scans the children for every UIShader on the object, for example after renderers were
    /// added.
    /// </summary>
    public static void CacheMaterials( GameObject go )
    {
        UIShader[] uiShaders = go.GetComponents<UIShader>();

        foreach ( UIShader shader in uiShaders )
        {
            if ( shader != null )
            {
                shader.UpdateMaterialShaders();
            }
        }
    }

    public static void Enable( GameObject go )
    {
        // Uses only the first UIShader component on the object and does not check the shader name.
        UIShader shader = go.GetComponent<UIShader>();
        if ( shader != null )
        {
            if ( shader.materialShaders != null )
            {
                foreach ( MaterialShader mShader in shader.materialShaders )
                {
                    if ( null != mShader.meshMaterial )
                    {
                        mShader.meshMaterial.shader = shader.uiShader;
                    }
                }
            }
        }
    }

    public static void Enable( GameObject go, string shaderName )
    {
        UIShader[] UIShaders = go.GetComponents<UIShader>();

        foreach ( UIShader shader in UIShaders )
        {
            if ( shader != null )
            {
                if ( shader.materialShaders != null )
                {
                    if ( shader.uiShader.name == shaderName )
                    {
                        foreach ( MaterialShader mShader in shader.materialShaders )
                        {
                            if ( null != mShader.meshMaterial )
                            {
                                mShader.meshMaterial.shader = shader.uiShader;
                            }
                        }
                    }
                }
            }
        }
    }

    public static void Disable( GameObject go )
    {
        UIShader[] UIShaders = go.GetComponents<UIShader>();

        foreach ( UIShader shader in UIShaders )
        {
            if ( shader )
            {
                if ( shader.materialShaders != null )
                {
                    foreach ( MaterialShader mShader in shader.materialShaders )
                    {
                        if ( null != mShader.meshMaterial )
                        {
                            // Restores the shader recorded when the materials were last cached.
                            mShader.meshMaterial.shader = mShader.meshShader;
                        }
                    }
                }
            }
        }
    }

    public static void Disable( GameObject go, string shaderName )
    {
        UIShader[] UIShaders = go.GetComponents<UIShader>();

        foreach ( UIShader shader in UIShaders )
        {
            if ( shader )
            {
                if ( shader.materialShaders != null )
                {
                    if ( shader.uiShader.name == shaderName )
                    {
                        foreach ( MaterialShader mShader in shader.materialShaders )
                        {
                            if ( null != mShader.meshMaterial )
                            {
                                mShader.meshMaterial.shader = mShader.meshShader;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Checks only the object's own MeshRenderer, not its children.
    /// </summary>
    public static bool IsActiveShader( GameObject go, string shaderName )
    {
        MeshRenderer meshRenderer = go.GetComponent<MeshRenderer>();
        return ( meshRenderer.material.shader.name == shaderName );
    }

    private struct MaterialShader
    {
        //unity
        public Material meshMaterial;
        public Shader meshShader;
    }
}
