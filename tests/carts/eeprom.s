| X24C01 EEPROM header (0x200001-0x200001), driven through 0x200001 (bit 1 SCL, bit 0 SDA). Each
| boot reads the byte at EEPROM word address 0 into 0xFF0000, writes it back plus one, stores the
| OR of every acknowledge level read (0 when the chip answered each time) at 0xFF0001 and sets
| 0xFF0002 to 1 when done.
	.equ	SRAM_START, 0x200001
	.equ	SRAM_END, 0x200001
	.include "header.inc"
start:
	move.w	#0x2700, %sr
	lea	0x200001, %a0
	moveq	#0, %d5
	bsr	start_c
	moveq	#0x01, %d0		| word address 0, read
	bsr	sendbyte
	bsr	recvbyte
	bsr	stop_c
	move.b	%d0, 0xFF0000
	addq.b	#1, %d0
	move.b	%d0, %d6
	bsr	start_c
	moveq	#0x00, %d0		| word address 0, write
	bsr	sendbyte
	move.b	%d6, %d0
	bsr	sendbyte
	bsr	stop_c
	move.b	%d5, 0xFF0001
	move.b	#1, 0xFF0002
loop:
	bra.s	loop
start_c:
	move.b	#3, (%a0)		| SCL high, SDA high
	move.b	#2, (%a0)		| SDA falls while SCL is high: START
	rts
stop_c:
	move.b	#0, (%a0)		| SCL low, SDA low
	move.b	#2, (%a0)		| SCL high
	move.b	#3, (%a0)		| SDA rises while SCL is high: STOP
	rts
bit:					| one clock with SDA = d2; d3 = the level read back
	move.b	%d2, (%a0)		| SCL low, SDA set
	bset	#1, %d2
	move.b	%d2, (%a0)		| SCL rises: the chip takes the bit
	move.b	(%a0), %d3
	andi.b	#1, %d3
	rts
sendbyte:				| d0 sent MSB first, then the acknowledge clock
	moveq	#7, %d4
1:	moveq	#0, %d2
	btst	%d4, %d0
	beq.s	2f
	moveq	#1, %d2
2:	bsr.s	bit
	dbra	%d4, 1b
	moveq	#1, %d2			| SDA released for the acknowledge
	bsr.s	bit
	or.b	%d3, %d5
	rts
recvbyte:				| 8 bits MSB first into d0, then no acknowledge
	moveq	#0, %d0
	moveq	#7, %d4
1:	moveq	#1, %d2
	bsr.s	bit
	add.b	%d0, %d0
	or.b	%d3, %d0
	dbra	%d4, 1b
	moveq	#1, %d2
	bra.s	bit
hblank:
vblank:
	rte
rom_end:
