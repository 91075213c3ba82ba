public class DisplayPreference{} public class MuOptionDocument{}
