/*
 * Binds one map tile to its server name, so a click on the tile asks the inventory view state to
 * select that server with that tile.
 */
using Lordalin.Services;
using System;
using System.Windows.Forms;

namespace Lordalin
{
    public partial class MainForm
    {
        private sealed class MapTileScope
        {
            public string srv;
            public Panel tile;
            public InventoryViewState map;

            public MapTileScope() { }
            internal void OnTileClick(System.Object sender, System.EventArgs e)
            {
                map.SelectServer(tile, srv);
            }
        }
    }
}
