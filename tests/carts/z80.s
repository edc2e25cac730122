| Loads a Z80 program into Z80 RAM and lets it run. The Z80 stores 0x5A at 0x1000, the cartridge
| byte at 68000 address 0x000100 ('S', read through the bank window at 0x8100) at 0x1001, starts
| a PSG tone and counts its IM 1 interrupts at 0x1002. The 68000's VBlank handler takes the bus,
| copies those three bytes to 0xFF0010 and counts its own VBlanks at 0xFF0000.
	.include "header.inc"
start:
	move.w	#0x2700, %sr
	move.w	#0x100, 0xA11100	| request the Z80 bus
	move.w	#0x100, 0xA11200	| release reset: bus granted
	lea	z80prog, %a0
	lea	0xA00000, %a1
	move.w	#z80end - z80prog - 1, %d0
1:	move.b	(%a0)+, (%a1)+
	dbra	%d0, 1b
	move.w	#0, 0xA11200		| reset the Z80
	move.w	#0x100, 0xA11200
	move.w	#0, 0xA11100		| release the bus: the Z80 runs
	move.w	#0x8164, 0xC00004	| display and VBlank interrupt on
	move.w	#0x2000, %sr
loop:
	bra.s	loop
hblank:
	rte
vblank:
	addq.l	#1, 0xFF0000
	move.w	#0x100, 0xA11100
2:	btst	#0, 0xA11100
	bne.s	2b
	move.b	0xA01000, 0xFF0010
	move.b	0xA01001, 0xFF0011
	move.b	0xA01002, 0xFF0012
	move.w	#0, 0xA11100
	rte
z80prog:
	.byte	0xF3			| 0000 di
	.byte	0x31, 0x00, 0x20	| 0001 ld sp,0x2000
	.byte	0xED, 0x56		| 0004 im 1
	.byte	0x3E, 0x5A		| 0006 ld a,0x5A
	.byte	0x32, 0x00, 0x10	| 0008 ld (0x1000),a
	.byte	0x3A, 0x00, 0x81	| 000B ld a,(0x8100)
	.byte	0x32, 0x01, 0x10	| 000E ld (0x1001),a
	.byte	0x21, 0x11, 0x7F	| 0011 ld hl,0x7F11
	.byte	0x36, 0x8E		| 0014 ld (hl),0x8E: tone 0 period 0xFE
	.byte	0x36, 0x0F		| 0016 ld (hl),0x0F
	.byte	0x36, 0x90		| 0018 ld (hl),0x90: volume 0
	.byte	0xFB			| 001A ei
	.byte	0x76			| 001B halt
	.byte	0x18, 0xFD		| 001C jr 001B
	.fill	0x38 - 0x1E, 1, 0
	.byte	0xF5			| 0038 push af
	.byte	0x3A, 0x02, 0x10	| 0039 ld a,(0x1002)
	.byte	0x3C			| 003C inc a
	.byte	0x32, 0x02, 0x10	| 003D ld (0x1002),a
	.byte	0xF1			| 0040 pop af
	.byte	0xFB			| 0041 ei
	.byte	0xC9			| 0042 ret
z80end:
	.even
rom_end:
