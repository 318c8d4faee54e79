/* skeleton */
#include <stdint.h>
typedef struct { int32_t x, y; } POINT;
int GetCursorPos(POINT *p) { p->x = 100; p->y = 100; return 1; }
int RegisterHotKey(void *h, int id, unsigned m, unsigned vk) { return 1; }
int UnregisterHotKey(void *h, int id) { return 1; }
intptr_t SendMessage(void *h, int m, intptr_t w, intptr_t l) { return 0; }
