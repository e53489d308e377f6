/*
 * 水上火箭地面站 —— 板端通讯示例（C99）
 *
 * 1. 用 0xAA 帧（大端、8 位和校验）发送姿态 0x01、IMU 0x02 和用户数据 0xF1～0xFC。
 * 2. 按行接收地面站命令：GET、SET 名称=值、ZEROCAL、YAWZERO；其他命令回复 ERR UNSUPPORTED。
 *
 * 板端需要提供 wrgs_uart_write()，把字节写到与地面站相连的串口。
 * 把串口收到的每个字节交给 wrgs_receive_byte()。回复在该函数内直接发送，
 * 因此应在主循环中调用（例如从接收 FIFO 取出字节后），不要在中断里调用。
 * 文本回复只用 ASCII：地面站直连串口时会丢弃 32～126 以外的字节。
 */
#include <stdint.h>
#include <stddef.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* 由板端提供：发送 len 个字节。 */
extern void wrgs_uart_write(const uint8_t *data, size_t len);

/* ---------------- 0xAA 遥测帧 ---------------- */

static void put_i16(uint8_t *p, int16_t v)
{
    uint16_t u = (uint16_t)v;
    p[0] = (uint8_t)(u >> 8);
    p[1] = (uint8_t)u;
}

static void put_i32(uint8_t *p, int32_t v)
{
    uint32_t u = (uint32_t)v;
    p[0] = (uint8_t)(u >> 24);
    p[1] = (uint8_t)(u >> 16);
    p[2] = (uint8_t)(u >> 8);
    p[3] = (uint8_t)u;
}

/* 缩放后四舍五入取整。 */
static int32_t scaled(float v, float scale)
{
    v *= scale;
    return (int32_t)(v >= 0.0f ? v + 0.5f : v - 0.5f);
}

/* 帧格式：AA AA ID LEN 数据区 SUM；SUM 为此前全部字节之和的低 8 位。 */
void wrgs_send_frame(uint8_t id, const uint8_t *payload, uint8_t len)
{
    uint8_t frame[4 + 255 + 1];
    uint8_t sum = 0;
    int i;

    frame[0] = 0xAA;
    frame[1] = 0xAA; /* 第 2 字节地面站不检查 */
    frame[2] = id;
    frame[3] = len;
    memcpy(frame + 4, payload, len);
    for (i = 0; i < 4 + len; i++)
        sum = (uint8_t)(sum + frame[i]);
    frame[4 + len] = sum;
    wrgs_uart_write(frame, (size_t)len + 5);
}

/* 0x01 姿态：横滚/俯仰/偏航 int16，单位 0.01°；高度 int32，单位 cm；末 2 字节保留。 */
void wrgs_send_attitude(float roll_deg, float pitch_deg, float yaw_deg, float altitude_m)
{
    uint8_t p[12] = {0};
    put_i16(p + 0, (int16_t)scaled(roll_deg, 100.0f));
    put_i16(p + 2, (int16_t)scaled(pitch_deg, 100.0f));
    put_i16(p + 4, (int16_t)scaled(yaw_deg, 100.0f));
    put_i32(p + 6, scaled(altitude_m, 100.0f));
    wrgs_send_frame(0x01, p, sizeof p);
}

/* 0x02 IMU 原始量：加速度 1 LSB = 1/16384 g，角速度 1 LSB = 1/131 °/s。 */
void wrgs_send_imu(const int16_t acc[3], const int16_t gyro[3])
{
    uint8_t p[12];
    int i;
    for (i = 0; i < 3; i++) {
        put_i16(p + i * 2, acc[i]);
        put_i16(p + 6 + i * 2, gyro[i]);
    }
    wrgs_send_frame(0x02, p, sizeof p);
}

/* 用户数据：通道 1～12 对应帧 0xF1～0xFC，int32，数值 ×1000 发送。 */
void wrgs_send_user(int channel, float value)
{
    uint8_t p[4];
    if (channel < 1 || channel > 12)
        return;
    put_i32(p, scaled(value, 1000.0f));
    wrgs_send_frame((uint8_t)(0xF0 + channel), p, sizeof p);
}

/* ---------------- 文本行 ---------------- */

void wrgs_send_line(const char *text)
{
    wrgs_uart_write((const uint8_t *)text, strlen(text));
    wrgs_uart_write((const uint8_t *)"\r\n", 2);
}

/* 参数表：名称须与地面站“串口通讯”参数表一致。 */
typedef struct {
    const char *name;
    int is_integer;
    double value;
} wrgs_param;

static wrgs_param params[] = {
    {"Kp_att_pitch", 0, 120.0},
    {"Kp_att_roll", 0, 10.0},
    {"Kd_att_pitch", 0, 0.0},
    {"Kd_att_roll", 0, 0.0},
    {"ATTITUDE_DEADBAND_PITCH_DEG", 0, 2.0},
    {"ATTITUDE_DEADBAND_ROLL_DEG", 0, 0.5},
    {"PWM_CENTER_PE9_US", 1, 1730},
    {"PWM_CENTER_PE11_US", 1, 1530},
};
#define PARAM_COUNT (sizeof params / sizeof params[0])

/* 主循环查看这两个标志，完成后调用下面的 report 函数。 */
volatile uint8_t wrgs_zerocal_request;
volatile uint8_t wrgs_yawzero_request;

void wrgs_send_hello(void)
{
    wrgs_send_line("WRGS:HELLO PROTO=1 BOARD=MAIN CAPS=PARAM,ZEROCAL,YAWZERO SERIAL=LOCAL-01");
}

static void send_param(const wrgs_param *p)
{
    char line[96];
    if (p->is_integer)
        snprintf(line, sizeof line, "PARAM %s=%ld", p->name, (long)p->value);
    else
        snprintf(line, sizeof line, "PARAM %s=%.3f", p->name, p->value);
    wrgs_send_line(line);
}

static wrgs_param *find_param(const char *name)
{
    size_t i;
    for (i = 0; i < PARAM_COUNT; i++)
        if (strcmp(params[i].name, name) == 0)
            return &params[i];
    return NULL;
}

/* "SET 名称=值"：保存后回显 PARAM 名称=值。 */
static void handle_set(char *assignment)
{
    char *eq = strchr(assignment, '=');
    char *end;
    wrgs_param *p;
    double v;

    if (eq == NULL) {
        wrgs_send_line("ERR UNSUPPORTED");
        return;
    }
    *eq = '\0';
    p = find_param(assignment);
    if (p == NULL) {
        wrgs_send_line("ERR UNKNOWN_PARAM");
        return;
    }
    v = strtod(eq + 1, &end);
    if (end == eq + 1 || *end != '\0' || (p->is_integer && v != (double)(long)v)) {
        wrgs_send_line("ERR BAD_VALUE");
        return;
    }
    p->value = v;
    send_param(p);
}

static void handle_line(char *line)
{
    size_t i;

    if (strcmp(line, "GET") == 0) {
        wrgs_send_hello();
        for (i = 0; i < PARAM_COUNT; i++)
            send_param(&params[i]);
        wrgs_send_line("PARAMS END");
    } else if (strncmp(line, "SET ", 4) == 0) {
        handle_set(line + 4);
    } else if (strcmp(line, "ZEROCAL") == 0) {
        wrgs_zerocal_request = 1;
        wrgs_send_line("WRGS:CALIB_STARTED");
        wrgs_send_line("WRGS:CALIB_STEP:KEEP_LEVEL_AND_STILL");
    } else if (strcmp(line, "YAWZERO") == 0) {
        wrgs_yawzero_request = 1;
    } else {
        wrgs_send_line("ERR UNSUPPORTED");
    }
}

/* 零偏校准结束后调用：ok 非 0 回复 CALIB_DONE，否则 CALIB_FAILED。 */
void wrgs_report_calibration_done(int ok)
{
    wrgs_zerocal_request = 0;
    wrgs_send_line(ok ? "WRGS:CALIB_DONE" : "WRGS:CALIB_FAILED:SENSOR");
}

/* 偏航归中完成后调用；地面站把这一行记入通讯记录。 */
void wrgs_report_yawzero_done(void)
{
    wrgs_yawzero_request = 0;
    wrgs_send_line("WRGS:YAWZERO_DONE");
}

/* 逐字节接收：CR 或 LF 结束一行，空行忽略，超长行回复 ERR UNSUPPORTED。 */
void wrgs_receive_byte(uint8_t b)
{
    static char line[128];
    static size_t n;
    static int overflow;

    if (b == '\r' || b == '\n') {
        if (overflow)
            wrgs_send_line("ERR UNSUPPORTED");
        else if (n > 0) {
            while (n > 0 && line[n - 1] == ' ')
                n--;
            line[n] = '\0';
            handle_line(line);
        }
        n = 0;
        overflow = 0;
    } else if (n < sizeof line - 1) {
        line[n++] = (char)b;
    } else {
        overflow = 1;
    }
}
