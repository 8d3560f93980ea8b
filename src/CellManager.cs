using System;
using UnityEngine;

/// <summary>
/// The points of the board: the forty cells of the main path, and each team's base and end cells
/// </summary>
public class CellManager : MonoBehaviour
{
    [Serializable]
    public class TeamPoints
    {
        public Transform[] BasePoints;
        public Transform[] EndPoints;
    }

    public Transform[] MainPoints;
    public TeamPoints[] teamPoints;

    public Vector2 GetCellPosition(int teamIndex, GameLogic.Cell cell)
    {
        var index = cell.indexes[teamIndex];
        if (cell.baseCell)
            return teamPoints[teamIndex].BasePoints[index].position;
        if (cell.endCell)
            return teamPoints[teamIndex].EndPoints[index - MainPoints.Length].position;
        // a main cell's index for team 0 is its place on the board
        return MainPoints[cell.indexes[0]].position;
    }
}
