/*
 * Two plain data holders with public fields and no logic: one holds device and store identifiers,
 * the other a player's saved game state.
 */
using UnityEngine;
using FallingSkies.Constants;

public class PlayerDevice
{
    public int appStoreId;
    public string appStoreUniqueId;
    public string deviceUniqueId;
}

public class SelectGameData
{
    public int userId;
    public string userName;
	public Allegiance allegiance;
	public int metal;
    public int food;
    public int ore;
    public int prestige;
    public int lastLoginTime;
    /// <summary>
    /// Stays null until assigned, since no initializer is given.
    /// </summary>
    public int[] appStores;
}
