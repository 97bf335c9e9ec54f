namespace Food_Server
{
    /// <summary>
    /// 메인 화면 (작업PC) - 관리자PC 화면과 제목만 다르다
    /// </summary>
    public class frmMain : Form1
    {
        public frmMain(bool updated) : base(updated)
        {
            this.WindowTitle = "식수관리 (작업PC)";
        }
    }
}
