/*
 * Stand-in for IAE17.dll, the card terminal vendor's Windows driver, and for the terminal on the
 * network behind it; neither can be had here. It exports only the functions that
 * NexiEftWrapper.Wrapper calls, with the same packed struct layouts, opens no socket, and computes
 * every answer from its input and its own journal, which lives as long as the process.
 * The build compiles it with gcc under the driver's name, IAE17.dll, which Mono finds beside the
 * assembly that calls it.
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#pragma pack(push, 1)
typedef struct {
    char TerminalId[9];
    char ECRId[9];
    char Amount[9];
    char PaymentType[2];
    char Ticket2Ecr[2];
    char ExtendedPaymentType[2];
    char DatiAgg[2];
    char STAN[7];
} TECRData;

typedef struct {
    char TransactionResult[3];
    char KODescription[25];
    char Ticket[4096];
    char PAN[20];
    char AcquirerId[12];
    char CardType[21];
    char STAN[7];
} TPOSData;

typedef struct {
    char IPAddress[16];
    char Port[6];
} TETHParametersAX;
#pragma pack(pop)

/* Return codes of the driver, as Wrapper's error table reads them. */
#define IAE_OK 0
#define IAE_TIMEOUT_ACK 5
#define IAE_NAK 6

/* The terminal's test card. */
#define TEST_PAN "499999******0001"
#define TEST_CARD_TYPE "VISA"
#define TEST_ACQUIRER_ID "01000000001"

#define VERSION "1.0.0.0"
#define TICKET_LINE 24
#define JOURNAL_SIZE 1024

enum kind { PAYMENT, REFUND };

typedef struct {
    int stan;
    long amount;
    enum kind kind;
    int voided;
} entry;

static int connected;
static int debug_on;
static int timeout_seconds = 120;
static char debug_path[1024];
static int stan_counter;
/* The operations since the last closure. */
static entry journal[JOURNAL_SIZE];
static int journal_len;

typedef struct {
    char text[4096];
    size_t len;
} ticket;

static void trace(const char *command, int rc, const TPOSData *pos)
{
    if (!debug_on || !debug_path[0])
        return;
    char name[1100];
    snprintf(name, sizeof name, "%s/IAE17.log", debug_path);
    FILE *f = fopen(name, "a");
    if (f == NULL)
        return;
    fprintf(f, "%s rc=%d result=%s stan=%s timeout=%d\n", command, rc, pos ? pos->TransactionResult : "",
            pos ? pos->STAN : "", timeout_seconds);
    fclose(f);
}

static void append(ticket *t, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    int n = vsnprintf(t->text + t->len, sizeof t->text - t->len, format, args);
    va_end(args);
    if (n > 0)
        t->len = t->len + n < sizeof t->text ? t->len + n : sizeof t->text - 1;
}

/* One ticket line: left, then right aligned to the line's end. */
static void line(ticket *t, const char *left, const char *right)
{
    int room = TICKET_LINE - (int)strlen(right) - 1;
    append(t, "%-*.*s %s", room, room, left, right);
}

static void money(char *out, size_t size, long cents)
{
    long whole = labs(cents);
    snprintf(out, size, "%s%ld.%02ld", cents < 0 ? "-" : "", whole / 100, whole % 100);
}

/* The marked title line: 0x7F, then the title padded to a whole line. */
static void begin(ticket *t, const TECRData *ecr, const char *title)
{
    t->len = 0;
    t->text[0] = 0;
    append(t, "\x7F");
    line(t, title, "");
    line(t, "TERMINAL", ecr->TerminalId);
}

static void end(ticket *t, const TECRData *ecr, TPOSData *pos)
{
    line(t, "A.I.I.C.", TEST_ACQUIRER_ID);
    if (strcmp(pos->TransactionResult, "00") == 0)
        line(t, "RESULT", "APPROVED");
    else
        line(t, pos->KODescription, "");
    append(t, "}}\x1B");
    if (strcmp(ecr->Ticket2Ecr, "1") == 0)
        snprintf(pos->Ticket, sizeof pos->Ticket, "%s", t->text);
}

static int refuse(const char *command, const TECRData *ecr, TPOSData *pos, const char *title,
                  const char *why)
{
    ticket t;
    snprintf(pos->TransactionResult, sizeof pos->TransactionResult, "01");
    snprintf(pos->KODescription, sizeof pos->KODescription, "%s", why);
    begin(&t, ecr, title);
    end(&t, ecr, pos);
    trace(command, IAE_OK, pos);
    return IAE_OK;
}

/* Approves an operation on the entry: fills the card's data and its ticket. */
static int approve(const char *command, const TECRData *ecr, TPOSData *pos, const char *title,
                   const entry *e)
{
    ticket t;
    char amount[24];
    snprintf(pos->TransactionResult, sizeof pos->TransactionResult, "00");
    snprintf(pos->STAN, sizeof pos->STAN, "%06d", e->stan);
    snprintf(pos->PAN, sizeof pos->PAN, "%s", TEST_PAN);
    snprintf(pos->CardType, sizeof pos->CardType, "%s", TEST_CARD_TYPE);
    snprintf(pos->AcquirerId, sizeof pos->AcquirerId, "%s", TEST_ACQUIRER_ID);
    money(amount, sizeof amount, e->amount);
    begin(&t, ecr, title);
    line(&t, "AMOUNT EUR", amount);
    line(&t, "STAN", pos->STAN);
    line(&t, "PAN", pos->PAN);
    end(&t, ecr, pos);
    trace(command, IAE_OK, pos);
    return IAE_OK;
}

/* Starts a command: clears the answer, and refuses it while no terminal is connected. */
static int start(const char *command, TPOSData *pos)
{
    memset(pos, 0, sizeof *pos);
    if (connected)
        return IAE_OK;
    trace(command, IAE_TIMEOUT_ACK, pos);
    return IAE_TIMEOUT_ACK;
}

static int charge(const char *command, const char *title, enum kind kind, TECRData *ecr,
                  TPOSData *pos)
{
    int rc = start(command, pos);
    if (rc != IAE_OK)
        return rc;
    long amount = atol(ecr->Amount);
    if (kind == PAYMENT && amount == 0) {
        trace(command, IAE_NAK, pos);
        return IAE_NAK;
    }
    if (journal_len == JOURNAL_SIZE)
        return refuse(command, ecr, pos, title, "JOURNAL FULL, CLOSE DAY");
    entry *e = &journal[journal_len++];
    e->stan = ++stan_counter;
    e->amount = amount;
    e->kind = kind;
    e->voided = 0;
    return approve(command, ecr, pos, title, e);
}

static int cancel(const char *command, enum kind kind, TECRData *ecr, TPOSData *pos)
{
    int rc = start(command, pos);
    if (rc != IAE_OK)
        return rc;
    const char *title = kind == PAYMENT ? "VOID" : "REFUND VOID";
    int stan = atoi(ecr->STAN);
    for (int i = 0; i < journal_len; i++) {
        entry *e = &journal[i];
        if (e->stan != stan || e->kind != kind)
            continue;
        if (e->voided)
            return refuse(command, ecr, pos, title, "ALREADY VOIDED");
        e->voided = 1;
        return approve(command, ecr, pos, title, e);
    }
    return refuse(command, ecr, pos, title, "STAN NOT FOUND");
}

/* The totals since the last closure, on the ticket. */
static int totals(const char *command, const char *title, TECRData *ecr, TPOSData *pos)
{
    int rc = start(command, pos);
    if (rc != IAE_OK)
        return rc;
    int count[3] = {0, 0, 0};
    long sum[3] = {0, 0, 0};
    static const char *names[3] = {"PAYMENTS", "REFUNDS", "VOIDS"};
    for (int i = 0; i < journal_len; i++) {
        const entry *e = &journal[i];
        count[e->kind]++;
        sum[e->kind] += e->amount;
        if (e->voided) {
            count[2]++;
            sum[2] += e->amount;
        }
    }
    ticket t;
    snprintf(pos->TransactionResult, sizeof pos->TransactionResult, "00");
    begin(&t, ecr, title);
    for (int k = 0; k < 3; k++) {
        char left[24], amount[24];
        snprintf(left, sizeof left, "%s %d", names[k], count[k]);
        money(amount, sizeof amount, sum[k]);
        line(&t, left, amount);
    }
    end(&t, ecr, pos);
    trace(command, IAE_OK, pos);
    return IAE_OK;
}

/* The text of <tag>...</tag> in the first size bytes of xml, or "" where it has none. */
static void xml_value(const char *xml, uint32_t size, const char *tag, char *out, size_t out_size)
{
    char open[64], *text = malloc(size + 1);
    memcpy(text, xml, size);
    text[size] = 0;
    snprintf(open, sizeof open, "<%s>", tag);
    const char *from = strstr(text, open);
    out[0] = 0;
    if (from != NULL) {
        from += strlen(open);
        size_t n = strcspn(from, "<");
        snprintf(out, out_size, "%.*s", (int)n, from);
    }
    free(text);
}

void IAE17AX_InitEth(const TETHParametersAX *parameters)
{
    connected = parameters->IPAddress[0] != 0;
    trace("InitEth", connected ? IAE_OK : IAE_TIMEOUT_ACK, NULL);
}

void IAE17AX_Free(void)
{
    connected = 0;
    trace("Free", IAE_OK, NULL);
}

int IAE17_SetTimeout(int timeout)
{
    timeout_seconds = timeout;
    trace("SetTimeout", IAE_OK, NULL);
    return IAE_OK;
}

void IAE17AX_SetDebugStatus(int enable)
{
    debug_on = enable != 0;
}

int IAE17_SetDebugPath(const char *path)
{
    snprintf(debug_path, sizeof debug_path, "%s", path);
    trace("SetDebugPath", IAE_OK, NULL);
    return IAE_OK;
}

int IAE17AX_GetVersion(char *version)
{
    memcpy(version, VERSION, 7);
    trace("GetVersion", IAE_OK, NULL);
    return IAE_OK;
}

int IAE17AX_Status(TECRData *ecr, TPOSData *pos)
{
    (void)ecr;
    int rc = start("Status", pos);
    if (rc == IAE_OK) {
        snprintf(pos->TransactionResult, sizeof pos->TransactionResult, "00");
        trace("Status", rc, pos);
    }
    return rc;
}

int IAE17AX_Payment(TECRData *ecr, TPOSData *pos)
{
    return charge("Payment", "PAYMENT", PAYMENT, ecr, pos);
}

int IAE17AX_PaymentExt(TECRData *ecr, TPOSData *pos)
{
    return charge("PaymentExt", "PAYMENT", PAYMENT, ecr, pos);
}

int IAE17AX_PaymentExtMetadata(TECRData *ecr, TPOSData *pos, int16_t direct_print_ok,
                               int16_t direct_print_ko, char *metadata, uint32_t *metadata_len)
{
    (void)direct_print_ok;
    (void)direct_print_ko;
    int rc = charge("PaymentExtMetadata", "PAYMENT", PAYMENT, ecr, pos);
    if (rc == IAE_OK)
        *metadata_len = (uint32_t)sprintf(metadata,
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><TicketMetadata><Operation>PAYMENT</Operation>"
            "<TerminalId>%s</TerminalId><Amount>%s</Amount><TransactionResult>%s</TransactionResult>"
            "<STAN>%s</STAN><PAN>%s</PAN><CardType>%s</CardType><AcquirerId>%s</AcquirerId></TicketMetadata>",
            ecr->TerminalId, ecr->Amount, pos->TransactionResult, pos->STAN, pos->PAN, pos->CardType,
            pos->AcquirerId);
    return rc;
}

int XML_IAE17_PaymentExt(const char *request, uint32_t request_len, char *answer, uint32_t *answer_len)
{
    TECRData ecr;
    TPOSData pos;
    memset(&ecr, 0, sizeof ecr);
    xml_value(request, request_len, "TerminalId", ecr.TerminalId, sizeof ecr.TerminalId);
    xml_value(request, request_len, "Amount", ecr.Amount, sizeof ecr.Amount);
    xml_value(request, request_len, "Ticket2Ecr", ecr.Ticket2Ecr, sizeof ecr.Ticket2Ecr);
    int rc = charge("XML_PaymentExt", "PAYMENT", PAYMENT, &ecr, &pos);
    if (rc == IAE_OK)
        *answer_len = (uint32_t)sprintf(answer,
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><TPOSData><TransactionResult>%s</TransactionResult>"
            "<STAN>%s</STAN></TPOSData>", pos.TransactionResult, pos.STAN);
    return rc;
}

int IAE17_Refund(TECRData *ecr, TPOSData *pos)
{
    return charge("Refund", "REFUND", REFUND, ecr, pos);
}

int IAE17_Void(TECRData *ecr, TPOSData *pos)
{
    return cancel("Void", PAYMENT, ecr, pos);
}

int IAE17_VoidR(TECRData *ecr, TPOSData *pos)
{
    return cancel("VoidR", REFUND, ecr, pos);
}

int IAE17AX_TerminalBalance(TECRData *ecr, TPOSData *pos)
{
    return totals("TerminalBalance", "TERMINAL BALANCE", ecr, pos);
}

int IAE17AX_Closure(TECRData *ecr, TPOSData *pos)
{
    int rc = totals("Closure", "DAY CLOSURE", ecr, pos);
    if (rc == IAE_OK)
        journal_len = 0;
    return rc;
}
