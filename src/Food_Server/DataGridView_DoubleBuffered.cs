/*
 * Switches double buffering on or off for a DataGridView by setting its non-public instance
 * property DoubleBuffered through reflection, because that property cannot be set from outside the
 * control.
 */
using System.Reflection;
using System.Windows.Forms;

namespace Food_Server
{
    public static class DataGridView_DoubleBuffered
    {
        /// <summary>DataGridView의 protected DoubleBuffered 속성 설정</summary>
        public static void DoubleBuffered(DataGridView dataGridView, bool setting)
        {
            typeof(DataGridView).GetProperty("DoubleBuffered", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(dataGridView, setting, null);
        }
    }
}
