/* Stand-in da PPPagSeguro.dll da PlugPag (stubs/): não fala com maquininha nenhuma e nada é cobrado.
   Só as seis funções que PlugPagWindows declara, para rodar e testar o modo plugpag fora do Windows.
   Gatilhos pelos centavos do valor: 13 negada (-1004), 14 Bluetooth caiu sem venda (-2001),
   15 timeout de leitura depois da venda passar (-1019).
   gcc -shared -fPIC -o PPPagSeguro.dll PPPagSeguro.c */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>

/* Campos do resultado, como PlugPagWindows.Campos: cada um começa na soma dos tamanhos antes dele. */
static const int campos[] = { 65543, 1024, 33, 11, 9, 13, 31, 7, 5, 11, 66 };
enum { MENSAGEM = 1, CODIGO = 2, NSU = 5, BANDEIRA = 6, REFERENCIA = 9 };

typedef struct { char codigo[33], nsu[13], bandeira[31], referencia[11]; int cancelada; } venda;

static venda vendas[256];
static int nvendas, conectado, proximo_nsu = 1;

static void escrever(char *res, int campo, const char *texto)
{
    int pos = 0;
    for (int i = 0; i < campo; i++) pos += campos[i];
    snprintf(res + pos, campos[campo], "%s", texto);
}

static void escrever_venda(char *res, const venda *v)
{
    escrever(res, CODIGO, v->codigo);
    escrever(res, NSU, v->nsu);
    escrever(res, BANDEIRA, v->bandeira);
    escrever(res, REFERENCIA, v->referencia);
}

int SetVersionName(const char *app, const char *versao) { (void)app; (void)versao; return 0; }

const char *GetVersionLib(void) { return "stand-in 0.1 (sem maquininha)"; }

int InitBTConnection(const char *porta)
{
    int ok = strncmp(porta, "COM", 3) == 0 && porta[3] != 0;
    for (const char *c = porta + 3; ok && *c; c++) ok = isdigit((unsigned char)*c);
    conectado = ok;
    return ok ? 0 : -2023;
}

int SimplePaymentTransaction(int metodo, int tipoParcelamento, unsigned parcelas, const char *valor, const char *referencia, char *resultado)
{
    (void)tipoParcelamento; (void)parcelas;
    if (!conectado) { escrever(resultado, MENSAGEM, "Maquininha nao conectada (Bluetooth)"); return -2000; }
    long centavos = atol(valor) % 100;
    if (centavos == 13) { escrever(resultado, MENSAGEM, "TRANSACAO NEGADA - SALDO INSUFICIENTE"); return -1004; }
    if (centavos == 14) { conectado = 0; return -2001; }
    venda *v = &vendas[nvendas++ % 256];
    memset(v, 0, sizeof *v);
    int nsu = proximo_nsu++;
    snprintf(v->nsu, sizeof v->nsu, "%06d", nsu);
    snprintf(v->codigo, sizeof v->codigo, "PP%06d", nsu);
    snprintf(v->bandeira, sizeof v->bandeira, "%s", metodo == 2 ? "MASTERCARD" : "VISA");
    snprintf(v->referencia, sizeof v->referencia, "%s", referencia);
    if (centavos == 15) return -1019;
    escrever_venda(resultado, v);
    return 0;
}

int GetLastApprovedTransactionStatus(char *resultado)
{
    if (nvendas == 0) { escrever(resultado, MENSAGEM, "Nenhuma venda aprovada"); return -1; }
    escrever_venda(resultado, &vendas[(nvendas - 1) % 256]);
    return 0;
}

int CancelTransaction(char *resultado)
{
    for (int i = nvendas - 1; i >= 0 && i >= nvendas - 256; i--)
    {
        venda *v = &vendas[i % 256];
        if (!v->cancelada) { v->cancelada = 1; escrever_venda(resultado, v); return 0; }
    }
    escrever(resultado, MENSAGEM, "Nenhuma venda para cancelar");
    return -1;
}
