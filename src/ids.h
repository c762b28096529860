/*
 * Packet ids and error codes of the Nautilus BPM module protocol.
 * Every packet has 20 bytes: byte 0 is the id, fields are little-endian, unused bytes are 0.
 * Layouts below give byte offsets.
 */

/* module -> app */
#define ID_ECG_PULSE            1       // [1..3] packet index u24, [4..11] ecg1..ecg4 u16, [12..19] pulse1..pulse4 u16
#define ID_HEALTH_PARAMS        2       // [1] sbp u8, [2] dbp u8, [3] hr u8, [4] pwa u8, [5..8] rTime u32 ms, [9..10] vagalTone u16, [11..12] sdnn u16, [13..14] artElast u16, [15..16] pulseWavVel u16
#define ID_STATUS               3       // [1..2] sampleRate, [3..4] downSampleRate, [5..6] timeBaseParam, [7..8] batteryState, [9..10] statusFlags u16, [11] errorCode u8, [12] rssi u8, [13..14] fwVersion u16
#define ID_ERROR                4       // [1..2] error code u16, [3..19] ASCII extra info up to the first 0

/* app -> module, and module -> app as confirmation */
#define ID_START_MEASUREMENT    0x10    // [1] 1: start, 0: stop; the module answers [1] = 1 to confirm a start

/* app -> module */
#define ID_USER_DATA            0x11    // [1] age, [2] gender, [3] weight, [4] height, [5] artLen u8, [6..7] offSys i16, [8..9] offDia i16, [10..13] gainSys f32, [14..17] gainDia f32

/* errors raised by the app (deviceSide false) */
#define ERR_UNKNOWN_PACKET      1       // a packet with an id not listed above
#define ERR_PACKET_LOST         2       // an ECG/pulse packet index that does not follow the previous one
