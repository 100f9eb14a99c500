using UnityEngine;

public class Singleton<T> : MonoBehaviour where T : MonoBehaviour 
{
    /// <summary>
    /// One cached instance per closed type T, shared by all callers.
    /// </summary>
    static protected T instance;
    
    /// <summary>
    /// Singleton access
    /// </summary>
    public static T Instance
    {
        get
        {
            // if the instance is null, find or add a new instance
            if( null == instance )
            {
                // Lazy lookup: an existing scene object wins. A new GameObject named after T is
                // created only when none exists.
                instance = (T)FindObjectOfType(typeof(T));
                
                // if there were no instances found, add a new one
                if( null == instance )
                {
                    GameObject obj = new GameObject(typeof(T).ToString());
                    instance = obj.AddComponent(typeof(T)) as T;
                }
            }
            
            return instance;
        }
    }
}
