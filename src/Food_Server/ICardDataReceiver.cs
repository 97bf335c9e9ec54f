namespace Food_Server
{
    /// <summary>
    /// RFID 4자리 코드 입력 수신 인터페이스 (범용)
    /// </summary>
    public interface ICardDataReceiver
    {
        /// <summary>
        /// 카드 데이터(4자리 코드) 수신 메서드
        /// </summary>
        /// <param name="cardData">입력된 4자리 코드</param>
        void OnCardDataReceived(string cardData);
    }
}
