namespace Food_Server
{
    /// <summary>
    /// RFID 4자리 코드 입력 수신 인터페이스 (식사구분 포함)
    /// </summary>
    public interface IMealCardDataReceiver
    {
        /// <summary>
        /// 식사구분 + 카드 데이터 수신 메서드
        /// </summary>
        /// <param name="mealType">식사구분 코드 (아침/점심/저녁/추가)</param>
        /// <param name="cardData">입력된 4자리 코드</param>
        void OnCardDataReceived(string mealType, string cardData);
    }
}
