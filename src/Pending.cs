public class DisplayPreference{}
