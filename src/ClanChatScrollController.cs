using System.Collections.Generic;
using EnhancedUI.EnhancedScroller;
using Newtonsoft.Json;
using UnityEngine;

public class ClanChatScrollController : MonoBehaviour, IEnhancedScrollerDelegate
{

    private List<Clan.ClanMessage> _data;
    public EnhancedScroller Scroller;
    public ClanChatBubble TextBubble;
    public ServerMessageBubble ServerBubble;


    public void ReloadData(List<Clan.ClanMessage> data)
    {
        _data = data;
        Scroller.Delegate = this;
        Scroller.ReloadData(1);
    }

    #region EnhancedScroller Handlers

    /// <summary>
    /// This tells the scroller the number of cells that should have room allocated. This should be the length of your data array.
    /// </summary>
    /// <param name="scroller">The scroller that is requesting the data size</param>
    /// <returns>The number of cells</returns>
    public int GetNumberOfCells(EnhancedScroller scroller)
    {
        return _data.Count;
    }

    /// <summary>
    /// This tells the scroller what the size of a given cell will be. Cells can be any size. The scroller
    /// will only see these sizes, so at any given time if 20 cells can fit in the scorller viewport, it will
    /// only receive data about the dozen or so cells that are in view.
    /// </summary>
    /// <param name="scroller">The scroller requesting the cell size</param>
    /// <param name="dataIndex">The index of the data that the scroller is requesting</param>
    /// <returns>The size of the cell</returns>
    public float GetCellViewSize(EnhancedScroller scroller, int dataIndex)
    {
        if(_data[dataIndex].MessageType == Clan.ClanMessageTypeEnum.Text)
            return TextBubble.GetComponent<RectTransform>().rect.height;
        else
            return ServerBubble.GetComponent<RectTransform>().rect.height;
    }

    /// <summary>
    /// Gets the cell to be displayed. You can have numerous cell types, allowing variable cell sizes
    /// </summary>
    /// <param name="scroller">The scroller requesting the cell</param>
    /// <param name="dataIndex">The index of the data that the scrollview is requesting</param>
    /// <param name="cellIndex">The index of the list. This will likely be different from the dataIndex if the scroller is looping</param>
    /// <returns>The cell for the scroller to used</returns>
    public EnhancedScrollerCellView GetCellView(EnhancedScroller scroller, int dataIndex, int cellIndex)
    {
        if (_data[dataIndex].MessageType == Clan.ClanMessageTypeEnum.Text)
        {
            // first, we get a cell from the scroller by passing a prefab.
            // if the scroller finds one it can recycled it will do so, otherwise
            // it will create a new cell.
 
            ClanChatBubble cellView = scroller.GetCellView(TextBubble) as ClanChatBubble;

            if (cellView is ClanChatBubble)
            {
                cellView.Init(_data[dataIndex]);
            }

            // returns the cell to the scroller
            return cellView;
        }
        else
        {
            ServerMessageBubble cellView = scroller.GetCellView(ServerBubble) as ServerMessageBubble;
            var list = JsonConvert.DeserializeObject<List<Clan.ServerMessage>>(_data[dataIndex].Data.ToString());
            if (cellView is ServerMessageBubble)
            {
                cellView.SetMessage(list);
            }
            return cellView;
        }
    }

    #endregion
}
