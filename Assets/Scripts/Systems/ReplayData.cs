// One recorded attack for a replay (Web.AttackData): the attack row, the defender's buildings and the deployed units.
public class ReplayData
{
	public int[] attackData;
	public int[,] attackBuildingsData;
	public float[,] attackUnitsData;
}
