namespace XnlXcmpDevice
{
    /* 
     * enum definitions
     */
    public enum success_failure_t
    {
        /// <summary>
        /// FAILURE must stay 0 and SUCCESS 1, because the XNL and XCMP return enums below reuse
        /// these values.
        /// </summary>
        FAILURE,
        SUCCESS
    }

    public enum xnl_return_value_t
    {
        XNL_FAILURE = (int)success_failure_t.FAILURE,
        XNL_SUCCESS = (int)success_failure_t.SUCCESS,
        /// <summary>
        /// Takes the value 2, following SUCCESS.
        /// </summary>
        XNL_UNUSUAL_REQ
    }

    public enum xcmp_return_value_t
    {
        XCMP_FAILURE = (int)success_failure_t.FAILURE,
        XCMP_SUCCESS = (int)success_failure_t.SUCCESS,
        /// <summary>
        /// Takes the value 2, following SUCCESS.
        /// </summary>
        XCMP_UNSUPPORTED_REQ
    }

    /// <summary>
    /// Handshake order: master query, then key request, then connection request, then messaging.
    /// Data sends require XCMP_OVER_XNL_MESSAGING.
    /// </summary>
    public enum xnl_states_t
    {
        WAITING_FOR_MASTER_STATUS_BRDCST_MSG,
        WAITING_FOR_DEVICE_KEY_REPLY_MSG,
        WAITING_FOR_DEVICE_CONN_REPLY_MSG,
        XCMP_OVER_XNL_MESSAGING,
        FATAL_ERROR
    }

    public enum xcmp_states_t
    {
        XCMP_POWERUP,
        WAITING_FOR_XCMP_DEVINIT,
        WAITING_FOR_XCMP_DEVINIT_DONE,
        XCMP_IDLE
    }

    /* XCMP/XNL message reply result */
    public enum xcmp_reply_result_t
    {
        REPLY_SUCCESS,
        REPLY_FAILURE,
        /// <summary>
        /// The value 4 is set explicitly, so 2 and 3 are unused here.
        /// </summary>
        REPLY_INVALID_PARA = 4,

        /* The same codes under the names the XCMP reply handlers use; the further codes follow 4 */
        XCMP_RESULT_OK = REPLY_SUCCESS,
        XCMP_RESULT_INVALID_REQUEST = REPLY_FAILURE,
        XCMP_RESULT_BAD_FORMAT = REPLY_INVALID_PARA,
        XCMP_RESULT_BUSY,
        XCMP_RESULT_COND_NOT_REQUIRED,
        XCMP_RESULT_DATA_NOT_RDY,
        XCMP_RESULT_EXT_OUTDEV,
        XCMP_RESULT_INV_MODE,
        XCMP_RESULT_INV_ZONE,
        XCMP_RESULT_TX_TIMEOUT
    }

    public enum control_button_state_id_t
    {
        CM_ORANGE_BUTTON,
        CM_PROG1,
        CM_VOLUME_UP,
        CM_VOLUME_DOWN,
    }

    /* Defines state id opcode volume control XCMP messages */
    public enum xcmp_msg_volume_ctrl_function_t
    {
        /* Set the volume state id function field to this value */
        NO_FUNCTION   = 0x00,
        /// <summary>
        /// These members follow NO_FUNCTION in sequence, from 1 up to 9.
        /// </summary>
        INCREMENT,
        DECREMENT,
        MAX_VOLUME,
        MIN_VOLUME,
        SPECIFIED_VALUE,
        SET_INCR_SIZE,
        SET_MIN_USER_VOL,
        SET_ALERT_TONE_OFFSET,
        SET_MAX_USER_VOL,

        /* Set the volume state id function field to this value for sending the values as a reply message */
        REPLY_CURR_VOL_SETTING = 0x80,  /* The current volume setting in RAM. Similar in format to SPECIFIED_VALUE:
                                         * TYPE | FUNCTION | VOLUME_CONTROL | HUNDREDS | TENS | UNITS After the
                                         * REPLY_OPCODE response byte.
                                         */
        REPLY_STEPS_PER_INCR = 0x86,    /* Steps per increment in RAM. Size should be unsigned 16 bits.
                                         * TYPE | FUNCTION | STEPS PER INCR HIGH BYTE | LOW BYTE
                                         * After the REPLY_OPCODE response byte.
                                         */
        REPLY_MIN_USER_VOL = 0x87,      /* Minimum user volume in RAM. Similar in format to SPECIFIED_VALUE:
                                         * TYPE | FUNCTION | VOLUME_CONTROL | HUNDREDS | TENS | UNITS
                                         * After the REPLY_OPCODE response byte
                                         */
        REPLY_ALERT_TONE_OFFSET = 0x88, /* Add this offset to normal user volume while playing alert tones in RAM.
                                         * Similar in format to SPECIFIED_VALUE:
                                         * TYPE | FUNCTION | VOLUME_CONTROL | HUNDREDS | TENS | UNITS
                                         * After the REPLY_OPCODE response byte.
                                         */
        REPLY_MAX_USER_VOL = 0x89       /* Maximum user volume in RAM. Similar in format to SPECIFIED_VALUE:
                                         * TYPE | FUNCTION | VOLUME_CONTROL | HUNDREDS | TENS | UNITS
                                         * After the REPLY_OPCODE response byte.
                                         */
    }

    public enum ver_info_request_type_t
    {
        HOST_SW_VER = 0x00,
        ACCY_NAME   = 0xC0,
        ACCY_HW_VER = 0xC1
    }

    public enum version_info_type_t
    {
        FRSM_SW_VERSION = 0x00,    /* Firmware version string */
        FRSM_HW_NAME    = 0xC0,    /* Hardware version name */
        FRSM_HW_VERSION = 0xC1,    /* Hardware version string */
        XCMP_MSG_OPCODE_VERSION_INFORMATION_SOFTWARE_VERSION = FRSM_SW_VERSION,
        HARDWARE_NAME_TYPE    = FRSM_HW_NAME,
        HARDWARE_VERSION_TYPE = FRSM_HW_VERSION
    }

    /* Value bytes carried by a version information reply after its result byte */
    public enum xcmp_msg_reply_payload_size_t
    {
        XCMP_VERSION_INFORMATION_REPLY_SIZE_0,
        XCMP_VERSION_INFORMATION_REPLY_VAL_1,
        XCMP_VERSION_INFORMATION_REPLY_SIZE
    }

    public enum xnl_setup_opcodes_t
    {
        XNL_XCMP_MESSAGE = xnl_device.XNL_PROTO_XCMP
    }

    public enum multi_mic_selector_t
    {
        MULTI_MIC_PRIMARY   = 0x00,    /* Use the primary microphone. */
        MULTI_MIC_1         = 0x01,    /* Microphone 1. */
        MULTI_MIC_2         = 0x02,    /* Microphone 2. */
        MULTI_MIC_3         = 0x03,    /* Microphone 3. */
        MULTI_MIC_4         = 0x04,    /* Microphone 4. */
        MULTI_MIC_INVALID   = 0x0F     /* Invalid microphone. */
    }

    public enum mic_state_t
    {
        MIC_DISABLED    = 0x00,    /* No audio sampled from the microphone */
        MIC_ENABLED     = 0x01,    /* Standard microphone audio */

        MIC_UNMUTED     = 0x02,

        /* In the MIC_MUTED state, the microphone is enabled but it is muted
         * (i.e. the talkpermit bit is deasserted).
         */
        MIC_MUTED       = 0x03,

        /* In the MIC_NOISE_SUPPRESSED state, the microphone is enabled with the
         * transmit noise suppression feature active.
         */
        MIC_NOISE_SUPPRESSED = 0x04,

        /* For some products that support a voice scrambler accessory, a third microphone state is defined where
         * the microphone is enabled, the scrambler is enabled, and scrambled audio is generated. This allows
         * the scrambler to be optionally encoded before transmit.
         */
        MIC_ENABLED_SEL = 0x11,
        MIC_INVALID     = 0xFF
    }

    /* Defines microphone identifier encodings for the multi-microphone alogorithm */
    public enum mic_type_bitfield_t
    {
        MIC_INTERNAL      = 0x00,  /* The primary internal microphone. */
        MIC_EXTERNAL      = 0x01,  /* External microphones. */
        MIC_AUX           = 0x02,  /* Auxiliary microphones (wired microphones, external array microphones, etc.) */
        MIC_OPTION_BOARD  = 0x03,  /* Option board microphones */
        MIC_TYPE_INVALID  = 0x0F
    }

    public enum sig_type_t
    {
        SIG_TYPE_ANALOG  = 0x00,
        SIG_TYPE_DIGITAL = 0x01,
        SIG_TYPE_INVALID = 0xFF
    }

    public enum radio_mic_type_t
    {
        RADIO_MIC_CTRL_MIC_TYPE_INTERNAL    = 0x00,  /* The primarily internal microphone. */
        RADIO_MIC_CTRL_MIC_TYPE_EXTERNAL    = 0x01,  /* Accessory microphones (Surface/Earpiece mics, wired microphones, external array microphones, etc.)  */
        RADIO_MIC_CTRL_MIC_TYPE_RESERVED,
        RADIO_MIC_CTRL_MIC_TYPE_UNSUPPORTED = 0x0F
    }

    public enum radio_mic_state_t
    {
        RADIO_MIC_CTRL_MIC_STATE_DISABLED = 0x00,    /* No audio sampled from the microphone */
        RADIO_MIC_CTRL_MIC_STATE_ENABLED  = 0x01,    /* Standard microphone audio */
        RADIO_MIC_CTRL_MIC_STATE_BLUETOOTH_CONNECTED,
        RADIO_MIC_CTRL_MIC_STATE_BLUETOOTH_CONNECTING,

        /* In the RADIO_MIC_CTRL_MIC_STATE_NOISE_SUPPRESSED state, the microphone is enabled with
         * the transmit noise suppression feature active.
         */
        RADIO_MIC_CTRL_MIC_STATE_NOISE_SUPPRESSED = 0x04,

        /* For some products that support a voice scrambler accessory, a third microphone state is
         * defined where the microphone is enabled, the scrambler is enabled, and scrambled audio
         * is generated. This allows the scrambler to be optionally encoded before transmit.
         */
        RADIO_MIC_CTRL_MIC_STATE_ENABLED_SEL = 0x11,
        RADIO_MIC_CTRL_MIC_STATE_UNSUPPORTED = 0xFF
    }

    /* The valid state button types, this will be used to determine the state button behavior */
    public enum button_types_t
    {
        MOMENTARY_BUTTON,
        EXTERNAL_SWITCH,
        RELATIVE_STATIC_SWITCH,
        ABSOLUTE_STATIC_SWITCH
    }

    /// <summary>
    /// Receive parser stages, in the order in which the frame fields arrive.
    /// </summary>
    public enum device_state_t
    {
        WAITING_FOR_XNL_OPCODE_LO,
        WAITING_FOR_XNL_OPCODE_HI,
        WAITING_FOR_XNL_ADDRESSES,
        WAITING_FOR_XNL_PAYLOAD_SIZE_LO,
        WAITING_FOR_XNL_PAYLOAD_SIZE_HI,
        WAITING_FOR_XNL_COMPLETE_PAYLOAD
    }
}
